/*
 * Copies an item's tenant metadata onto a CMS media item.
 */
using EPiServer.Core;

namespace Cymevex.Norravan.Plugins.Optimizely.Interfaces
{
	public interface IMetadataSynchronizer
    {
        void SynchronizeMetadata(MediaData image, CymeVexItemMetadata dataItem);
    }
}
