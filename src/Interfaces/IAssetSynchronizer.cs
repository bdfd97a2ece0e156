/*
 * Defines how a tenant asset becomes CMS media: a new asset gives its content reference, and an
 * existing media item is refreshed from an item URL, reporting whether that worked.
 */
using EPiServer.Core;
using System.Threading.Tasks;

namespace Cymevex.Norravan.Plugins.Optimizely.Interfaces
{
    public interface IAssetSynchronizer
    {
        Task<ContentReference> SynchronizeAsset(AssetInformation assetInformation, CymeVexItemMetadata dataItem, bool forceUpdate, string contentid);
        Task<bool> SynchronizeFile(MediaData file, string itemUrl, bool forceUpdate, string contentid);
    }
}
