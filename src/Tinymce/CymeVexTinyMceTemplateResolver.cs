/*
 * Builds the HTML that the rich text editor inserts for an asset. For stored content implementing
 * ICymeVexMedia, an image becomes an img tag with the edit-mode URL and the Description property
 * as alt text. Other media becomes a link showing the content name, and an export URL becomes an
 * img tag with empty alt text. Every value is HTML-encoded before it goes into a single-quoted
 * attribute. Content that is not ICymeVexMedia gets the plain text "Content type not valid".
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using Cymevex.Norravan.Plugins.Optimizely.Interfaces;
using EPiServer.Web;
using EPiServer.Web.Routing;
using System.Net;

namespace Cymevex.Norravan.Plugins.Optimizely.Tinymce
{
    [ServiceConfiguration(ServiceType = typeof(ICymeVexTinyMceTemplateResolver))]
    public class CymeVexTinyMceTemplateResolver : ICymeVexTinyMceTemplateResolver
    {
        private readonly IContentRepository _contentRepository;
        private readonly UrlResolver _urlResolver;
        private readonly TemplateResolver _templateResolver;

        public CymeVexTinyMceTemplateResolver(IContentRepository contentRepository, UrlResolver urlResolver,
            TemplateResolver templateResolver)
        {
            _contentRepository = contentRepository;
            _urlResolver = urlResolver;
            _templateResolver = templateResolver;
        }

        public string GetHtml(ContentReference contentReference, string insertingToContentReference = null)
        {
            // Get throws when the reference cannot be loaded, so an unknown reference never
            // reaches the HTML branches.
            var content = _contentRepository.Get<IContent>(contentReference);

            if (!string.IsNullOrEmpty(insertingToContentReference))
            {
                var contentLinkId = insertingToContentReference.Split('_');
                var refId = new ContentReference(int.Parse(contentLinkId[0]));
            }

            if (content is ICymeVexMedia)
            {
                // A missing Description property gives an empty alt text; a present one is
                // rendered through ToString.
                var description = content.Property["Description"]!=null ? content.Property["Description"].Value:"";

                var imageUrl = _urlResolver.GetUrl(content.ContentLink, null, new VirtualPathArguments {ContextMode = ContextMode.Edit});
                if (content is ImageData)
                {
                    // WebUtility.HtmlEncode also encodes the apostrophe, so a value cannot end the
                    // single-quoted attribute early.
                    return $"<img src='{WebUtility.HtmlEncode(imageUrl)}' class='cymevex-img' alt='{WebUtility.HtmlEncode(description?.ToString())}'/>";
                }
                return $"<a href='{WebUtility.HtmlEncode(imageUrl)}'>{WebUtility.HtmlEncode(content.Name)}</a>";
            }

            return "Content type not valid";
        }

        public string GetHtml(string exportUrl, string insertingToContentReference = null)
        {
            if (!string.IsNullOrEmpty(insertingToContentReference))
            {
                var contentLinkId = insertingToContentReference.Split('_');
                var refId = new ContentReference(int.Parse(contentLinkId[0]));
            }

            return $"<img src='{WebUtility.HtmlEncode(exportUrl)}' class='cymevex-img' alt=''/>";
        }
    }
}
