/*
 * Client for the tenant's HTTP API, used to page through archives, read one item's metadata,
 * resolve an export, get renditions and open download streams. Item reads and downloads can take
 * settings specific to one site.
 */
using EPiServer.Core;
using System.IO;
using System.Threading.Tasks;

namespace Cymevex.Norravan.Plugins.Optimizely.Interfaces
{
	public interface ICymeVexHttpClient
    {
      
        Task<CymeVexItemListMetadata> GetItems(string archivePagingUrl);
        Task<CymeVexItemMetadata> GetItem(string itemUrl, ContentReference contentLink, ICymeVexSettings siteSpecificCymevexSettings = null);

        CymeVexItemMetadata GetExport(CymeVexItemMetadata metadata);

        Task<string> GetRendition(string renditionserviceurl, string renditionurl);
        Task<Stream> GetDownloadStream(string absoluteUrl, ICymeVexSettings siteSpecificCymevexSettings = null, int numberOfTries = 0);
    }

}
