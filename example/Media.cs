using Cymevex.Norravan.Plugins.Optimizely.Interfaces;
using EPiServer.Core;
using EPiServer.Framework.DataAnnotations;

namespace Example.Models;

/// <summary>Images imported from the asset library, with the properties the default metadata map names.</summary>
[MediaDescriptor(ExtensionString = "jpg,jpeg,jpe,gif,bmp,png")]
public class ImageFile : ImageData, ICymeVexMedia
{
    public string CymeVexId { get; set; }
    public string CymeVexUrl { get; set; }
    public DateTime CymeVexModifiedDate { get; set; }
    public IList<string> Keywords { get; set; }
    public IList<string> Photographers { get; set; }
    public string Copyright { get; set; }
    public string Description { get; set; }
}

/// <summary>Other files imported from the asset library, such as SVG.</summary>
[MediaDescriptor(ExtensionString = "svg,pdf")]
public class GenericFile : MediaData, ICymeVexMedia
{
    public string CymeVexId { get; set; }
    public string CymeVexUrl { get; set; }
    public DateTime CymeVexModifiedDate { get; set; }
    public IList<string> Keywords { get; set; }
    public IList<string> Photographers { get; set; }
    public string Copyright { get; set; }
    public string Description { get; set; }
}
