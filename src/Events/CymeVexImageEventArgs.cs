using System.ComponentModel;
using EPiServer.Core;

namespace Cymevex.Norravan.Plugins.Optimizely.Events
{
    /// <summary>An asset being imported, imported or found deleted; a handler may cancel, with a reason.</summary>
    public class CymeVexImageEventArgs : CancelEventArgs
    {
        public string ImageUrl { get; set; }
        public ContentReference ContentLink { get; set; }
        public CymeVexItemMetadata ItemMetadata { get; set; }
        public string CancelReason { get; set; }
    }
}
