/*
 * Builds HTML to insert into TinyMCE, from either a content reference or an export URL; the target
 * content is optional.
 */
using EPiServer.Core;

namespace Cymevex.Norravan.Plugins.Optimizely.Tinymce
{
	public interface ICymeVexTinyMceTemplateResolver
    {
        string GetHtml(ContentReference contentReference, string insertingToContentReference = null);
        string GetHtml(string exporturl, string insertingToContentReference = null);
    }
}
