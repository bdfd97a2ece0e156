/*
 * Chooses the folder for an imported asset. A folder id gives that folder. Any other content id
 * gives that content's own asset folder, created when needed. Otherwise the configured root is
 * used, or the site's global assets root when no root is configured.
 */
using Cymevex.Norravan.Plugins.Optimizely.Interfaces;
using EPiServer;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Web;

namespace Cymevex.Norravan.Plugins.Optimizely
{
    /// <summary>
    /// Resolves the folder using the Folder ID passed, or if not passed or not found, get the default
    /// media folder to which a file would otherwise be uploaded. This relies on Content Asset Helper
    /// </summary>
    public class ForThisPageFolderResolver : IFolderResolver
    {
        private readonly ICymeVexSettings _cymevexSettings;
        private readonly IContentLoader loader;
        private readonly ContentAssetHelper contentAssetHelper;

        public ForThisPageFolderResolver(ICymeVexSettings cymevexSettings, IContentLoader loader, ContentAssetHelper contentAssetHelper)
        {
            _cymevexSettings = ICymeVexSettingsExtension.GetCurrentInstance(cymevexSettings);
            this.loader = loader;
            this.contentAssetHelper = contentAssetHelper;
        }

        public ContentReference GetAssetFolder(AssetInformation assetInformation, CymeVexItemMetadata dataItem, string? currentPageId = null)
        {
            if (!string.IsNullOrEmpty(currentPageId))
            {
                // Try first to see if we actually received a folder id
                var contentref = new ContentReference(currentPageId);
                ContentFolder contentFolder;
                // Loading as ContentFolder fails for pages, which sends them to the asset-folder
                // branch.
                if (loader.TryGet(contentref, out contentFolder))
                {
                    return contentFolder.ContentLink;
                }
                else
                {
                    // Most likely we received a pageid, combine it with the contentAssetHelper to get the downstream page folder
                    var assetfolder = this.contentAssetHelper.GetOrCreateAssetFolder(new ContentReference(currentPageId))?.ContentLink;
                    if (assetfolder != null)
                    {
                        return assetfolder;
                    }    
                }
            }

            // Used when the id is missing or resolves to nothing. A null RootFolderId falls back
            // to the current site's global assets root.
            return _cymevexSettings.RootFolderId ?? SiteDefinition.Current.GlobalAssetsRoot;
        }
    }
}
