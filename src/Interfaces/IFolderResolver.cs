/*
 * Picks the CMS folder for an asset from its information and metadata, given an optional current
 * page id.
 */
using EPiServer.Core;

namespace Cymevex.Norravan.Plugins.Optimizely.Interfaces
{
	public interface IFolderResolver
    {
        ContentReference GetAssetFolder(AssetInformation assetInformation, CymeVexItemMetadata dataItem, string currentPageId = null);
    }

}
