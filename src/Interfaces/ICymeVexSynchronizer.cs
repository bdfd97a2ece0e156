/*
 * Brings tenant items into the CMS: a whole archive page, with or without saving, one item by
 * relative or export URL that returns its content reference, or a refresh of an existing media
 * item.
 */
using EPiServer.Core;
using System.Threading.Tasks;

namespace Cymevex.Norravan.Plugins.Optimizely.Interfaces
{
    public interface ICymeVexSynchronizer
    {
        Task<SynchronizationBatchReturnValue> SynchronizeItems(string archivePagingUrl, bool saveItems, bool forceUpdate, string contentid);
        Task<ContentReference> FetchItemReference(string relativeUrl, string exportUrl, bool downloadOriginal, string contentid);

        Task<SynchronizationBatchReturnValue> SynchronizeItem(MediaData file, bool forceUpdate = false, string contentid = null);
   }
}
