/*
 * Imports and refreshes assets from the asset library into the media library. Batch runs fetch one
 * page of items, filter each one by file type and preview URL, and hand it to the asset
 * synchronizer; existing media are refreshed from their stored library URL. FetchItemReference
 * turns a picked asset into a content reference. It checks the identity mapping first, and on a
 * miss it builds metadata, raises the downloading event, picks a rendition, export-link or
 * export-API download, imports the asset and raises the downloaded event. On a hit it refreshes
 * the media and moves it under the requested folder.
 */
using EPiServer.Core;
using EPiServer.Integration;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using EPiServer.Framework.Blobs;
using Cymevex.Norravan.Plugins.Optimizely.Events;
using Cymevex.Norravan.Plugins.Optimizely.Interfaces;
using Microsoft.Extensions.Configuration;
using EPiServer.DataAbstraction;
using System.Json;
using EPiServer.Security;
using System.Text.Json;


#pragma warning disable CS0618 // Type or member is obsolete

namespace Cymevex.Norravan.Plugins.Optimizely
{
    [ServiceConfiguration(typeof(ICymeVexSynchronizer))]
    public class CymeVexSynchronizer : ICymeVexSynchronizer
    {
        private readonly IAssetSynchronizer _assetSynchronizer;
        private readonly ICymeVexSettings _cymevexSettings;
        private readonly ICymeVexHttpClient _cymevexHttpClient;

        private readonly IdentityMappingService _identityMappingService;
        private readonly CymeVexEvents _cymeVexEvents;
        private readonly IContentRepository _contentRepository;
        private readonly IConfiguration _configuration;

        public CymeVexSynchronizer(
            ICymeVexHttpClient cymevexHttpClient,
            IAssetSynchronizer assetSynchronizer,
            ICymeVexSettings cymevexSettings,
            IdentityMappingService identityMappingService,
            CymeVexEvents cymeVexEvents,
            IContentRepository contentRepository, 
            IConfiguration configuration)
        {
            _assetSynchronizer = assetSynchronizer;
            // Settings are captured once here, so every call on this instance uses the same
            // settings object.
            _cymevexSettings = cymevexSettings.GetCurrentInstance();
            _cymevexHttpClient = cymevexHttpClient;
            _identityMappingService = identityMappingService;
            _cymeVexEvents = cymeVexEvents;
            _contentRepository = contentRepository;
            _configuration = configuration;
        }

        /// <summary>
        /// Fallback used when CymeVex:FilesNotOpenInExportApi is not set; CheckFileExtension
        /// appends .info to each entry before matching.
        /// </summary>
        internal static readonly string DoNotOpenExportWidgetFileTypes = ".svg,.gif,.pdf";

        private static readonly ILogger Logger = LogManager.GetLogger();

        /// <summary>
        /// Returns counts for one page plus the next page URL for the caller to continue paging; if
        /// the page fetch fails, only the FailedCallingCymeVex flag is set.
        /// </summary>
        public async Task<SynchronizationBatchReturnValue> SynchronizeItems(string archivePagingUrl, bool saveItems,
            bool forceUpdate, string contentid)
        {
            Logger.Debug($"CymeVex sync: SynchronizeItems started. ArchivePagingUrl: {archivePagingUrl}, SaveItems: {saveItems}, ForceUpdate: {forceUpdate}, ContentId: {contentid}");

            int changedItemCount = 0;
            int failedItemCount = 0;

            CymeVexItemListMetadata itemList;
            try
            {
                itemList = await _cymevexHttpClient.GetItems(archivePagingUrl);
            }
            catch (Exception)
            {
                Logger.Debug("CymeVex sync: SynchronizeItems failed to fetch items from " + archivePagingUrl);
                return new SynchronizationBatchReturnValue { FailedCallingCymeVex = true };
            }
            // The items sequence is walked more than once: for the log count, for the loop and for
            // the returned count.
            var items = itemList.GetItems(_cymevexSettings);

            Logger.Debug($"CymeVex sync: SynchronizeItems fetched {items.Count()} items. NextPageUrl: {itemList.GetNextPageUrl()}");

            foreach (var dataItem in items)
            {
                try
                {
                    Logger.Debug("CymeVex sync: SynchronizeItems processing item. Filename: " + dataItem.Filename + ", Url: " + dataItem.Url);
                    // A null result, as from an item skipped for type or preview, is not counted
                    // as changed; an exception counts as failed, and the loop goes on with the
                    // next item.
                    if (await SynchronizeItem(dataItem, forceUpdate, contentid) != null)
                    {
                        changedItemCount++;
                        Logger.Debug("CymeVex sync: SynchronizeItems changed item. Filename: " + dataItem.Filename);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Debug("CymeVex job: error when synchronizing asset: ", ex);
                    failedItemCount++;
                }
            }
            // CheckedItemCount counts every fetched item, including skipped ones, so it can exceed
            // changed plus failed.
            return new SynchronizationBatchReturnValue
            {
                    NextPageUrl = itemList.GetNextPageUrl(), 
                    CheckedItemCount = items.Count(), 
                    ChangedItemCount = changedItemCount, 
                    FailedItemCount = failedItemCount 
            };
        }

        /// <summary>
        /// Returns null without importing when the extension is not in AllowedTypes or the item has
        /// no preview URL. Otherwise the preview URL becomes the download URL handed to the asset
        /// synchronizer, with the library URL as Href.
        /// </summary>
        public async Task<ContentReference> SynchronizeItem(CymeVexItemMetadata dataItem, bool forceUpdate = false, string contentid = null)
        {
            Logger.Debug($"CymeVex sync: SynchronizeItem(metadata) started. Filename: {dataItem?.Filename}, Url: {dataItem?.Url}, ForceUpdate: {forceUpdate}, ContentId: {contentid}");

            //Filter all non image files from syncronization.
            string fileExtension = new FileInfo(dataItem.Filename).Extension.ToLowerInvariant();
            // For photo.JPG the extension lowers to .jpg, which is found in the default allowed
            // list.
            if (!_cymevexSettings.AllowedTypes.Contains(fileExtension))
            {
                Logger.Debug($"CymeVex integration: Skipping synchronization of item due to type not being valid image type. Valid types {_cymevexSettings.PreferredDownloadWidth}");
                return null;
            }

            if (string.IsNullOrEmpty(dataItem.PreviewUrl))
            {
                Logger.Debug($"CymeVex: Could not find a preview with the given size {_cymevexSettings.PreferredDownloadWidth} for item with name: {dataItem.Filename}, previewUrl {dataItem.PreviewUrl}");
                return null;
            }

            var previewFile = new AssetInformation
            {
                Filename = dataItem.Filename,
                Created = dataItem.Created,
                Modified = dataItem.Modified,
                DownloadUrl = dataItem.PreviewUrl,
                Href = dataItem.Url,
                UseDownloadApi = dataItem.IsDownloadAPI
            };

            var contentReference = await _assetSynchronizer.SynchronizeAsset(previewFile, dataItem, forceUpdate, contentid);

            Logger.Debug($"CymeVex sync: SynchronizeItem(metadata) finished. Filename: {dataItem.Filename}, ContentLink: {contentReference}");
            return contentReference;
        }

        /// <summary>
        /// Refreshes one existing media item from its stored library URL and reports counts of 0 or
        /// 1. Items that are not ICymeVexMedia, or that have a blank URL, return all zeros without
        /// being counted as checked.
        /// </summary>
        public async Task<SynchronizationBatchReturnValue> SynchronizeItem(MediaData file, bool forceUpdate = false, string contentid = null)
        {
            Logger.Debug($"CymeVex sync: SynchronizeItem(media) started. ContentLink: {file?.ContentLink}, ForceUpdate: {forceUpdate}, ContentId: {contentid}");

            var returnValue = new SynchronizationBatchReturnValue { CheckedItemCount = 0, ChangedItemCount = 0, FailedItemCount = 0 };

            if (!(file is ICymeVexMedia fileDataContent))
            {
                Logger.Debug($"CymeVex sync: SynchronizeItem(media) skipped. ContentLink: {file?.ContentLink} is not ICymeVexMedia.");
                return returnValue;
            }

            string url = fileDataContent.CymeVexUrl;
            if (string.IsNullOrWhiteSpace(url))
            {
                Logger.Debug($"CymeVex sync: SynchronizeItem(media) skipped. ContentLink: {file?.ContentLink} has empty CymeVexUrl.");
                return returnValue;
            }

            returnValue.CheckedItemCount++;
            try
            {
                if (await _assetSynchronizer.SynchronizeFile(file, url, forceUpdate, null))
                {
                    returnValue.ChangedItemCount++;
                    Logger.Debug($"CymeVex sync: SynchronizeItem(media) changed file. ContentLink: {file.ContentLink}, Url: {url}");
                }
            }
            catch (FileNotFoundException ex)
            {
                Logger.Debug("CymeVex job: File has been removed from CymeVex: ", ex);
                // The message gets an HTML line break and the content id for each removed file;
                // FetchItemReference logs a non-empty message as a warning.
                returnValue.Message += $"<br/>File has been removed from CymeVex: {ex.Message} episerver-content:{file.ContentLink.ID}";
                returnValue.FailedItemCount++;
            }
            catch (Exception ex)
            {
                Logger.Debug("CymeVex job: error when synchronizing asset: " + file.ContentLink.ID, ex);
                returnValue.FailedItemCount++;
            }

            Logger.Debug($"CymeVex sync: SynchronizeItem(media) finished. ContentLink: {file?.ContentLink}, Checked: {returnValue.CheckedItemCount}, Changed: {returnValue.ChangedItemCount}, Failed: {returnValue.FailedItemCount}");
            return returnValue;
        }

        /// <summary>
        /// Resolves a picked asset to a content reference and imports it only when no identity
        /// mapping exists yet. The identity key is the export URL when one is given, otherwise the
        /// tenant URL plus relativeUrl. So picking the same asset once with an export link and once
        /// without one gives two different identities.
        /// </summary>
        public async Task<ContentReference> FetchItemReference(string relativeUrl, string exportUrl, bool downloadOriginal, string contentid)
        {
            Logger.Debug($"CymeVex sync: FetchItemReference started. RelativeUrl: {relativeUrl}, ExportUrl: {exportUrl}, DownloadOriginal: {downloadOriginal}, ContentId: {contentid}");

            bool useExportLink = !string.IsNullOrEmpty(exportUrl);
            if (useExportLink)
            {
                // An export URL that already starts with the tenant URL is used as it is; any
                // other export URL gets the tenant URL prefixed.
                exportUrl = exportUrl.StartsWith(_cymevexSettings.CymeVexTenantUrl)
                    ? exportUrl
                    : _cymevexSettings.CymeVexTenantUrl + exportUrl;
            }

            Logger.Information("FetchItemReference: " + relativeUrl + " | exporturl: " + exportUrl);

            Uri customIdentity = new Uri(_cymevexSettings.CymeVexTenantUrl + relativeUrl);
            if (useExportLink)
                customIdentity = new Uri(exportUrl);

            // Get MappedIdentity using the CymeVex URL as the ExternalIdentifier
            MappedIdentity identity = _identityMappingService.Get(customIdentity);
            Logger.Debug($"CymeVex sync: FetchItemReference identity lookup. Identity: {customIdentity}, ExistingMapping: {identity != null}");

            if (identity == null)
            {
                CymeVexItemMetadata itemMetadata;

                if (_cymevexSettings.UseOauth)
                {
                    itemMetadata = await _cymevexHttpClient.GetItem(relativeUrl, null, null);
                    Logger.Debug("CymeVex sync: FetchItemReference fetched item metadata through API. RelativeUrl: " + relativeUrl);
                }
                else
                {
                    // Without OAuth no metadata is fetched; the file name comes from relativeUrl
                    // with every .info removed, so a path ending in photo.jpg.info gives
                    // photo.jpg.
                    itemMetadata = new CymeVexItemMetadata
                    {
                        Created = DateTime.Now,
                        Modified = DateTime.Now,
                        IsCustomExport = true,
                        Filename = new FileInfo(relativeUrl.Replace(".info", "")).Name,
                        MetadataAsJson = new JsonObject(),
                        Url = _cymevexSettings.CymeVexTenantUrl + relativeUrl
                    };
                    Logger.Debug("CymeVex sync: FetchItemReference created fallback metadata (OAuth disabled). RelativeUrl: " + relativeUrl);
                }

                var imageEvent = new CymeVexImageEventArgs
                {
                    ImageUrl = relativeUrl,
                    ItemMetadata = itemMetadata
                };
                // A false return from RaiseCymeVexEvent means a handler cancelled; the exception
                // carries the handler's reason, and nothing is imported.
                var isCanceled = !_cymeVexEvents.RaiseCymeVexEvent(CymeVexEvents.ImageDownloadingEvent, this, imageEvent);
                if (isCanceled)
                {
                    Logger.Warning($"FetchItemReference: OperationCanceled by ImageDownloadingEvent {imageEvent.CancelReason}");
                    throw new OperationCanceledException(imageEvent.CancelReason);
                }


                // The rendition flow runs when downloadOriginal is set or the file type is in the
                // original-download list, and no export link was given. An export link is used
                // directly, and otherwise the export API fills in the metadata.
                if (CheckFileExtension(relativeUrl, downloadOriginal) && !useExportLink)
                {
                    Logger.Debug("CymeVex sync: FetchItemReference using rendition flow. RelativeUrl: " + relativeUrl);
                    itemMetadata.MetadataAsJson.TryGetValue("renditions", out var renditionsJson);
                    var renditions = renditionsJson as IEnumerable<JsonValue>;
                    // Default path to the original rendition; it is replaced by the href of the
                    // rendition whose display_name is Original File when the metadata lists one.
                    var relativePath = relativeUrl + "/__renditions/ORIGINAL";

                    var originalFileJson = renditions == null ? null : FindJsonObject(renditions);
                    if (originalFileJson != null)
                    {
                        relativePath = originalFileJson["href"];
                        Logger.Debug("CymeVex sync: FetchItemReference found original rendition path: " + relativePath);
                    }

                    // The renditions endpoint path comes from CymeVex:RenditionsUrl, with a
                    // built-in default; IsDownloadAPI is later passed on as UseDownloadApi.
                    itemMetadata.PreviewUrl = await _cymevexHttpClient.GetRendition(_configuration["CymeVex:RenditionsUrl"] ?? "/fotoweb/services/renditions", relativePath);
                    itemMetadata.IsDownloadAPI = true;
                    Logger.Debug("CymeVex sync: FetchItemReference rendition URL resolved to " + itemMetadata.PreviewUrl);
                }
                else if (useExportLink)
                {
                    itemMetadata.IsCustomExport = true;
                    itemMetadata.PreviewUrl = exportUrl;
                    Logger.Debug("CymeVex sync: FetchItemReference using provided export URL " + exportUrl);
                }
                else
                {
                    Logger.Debug("CymeVex sync: FetchItemReference using export API flow. RelativeUrl: " + relativeUrl);
                    itemMetadata = _cymevexHttpClient.GetExport(itemMetadata);
                }

                // forceUpdate is false for a new import. The result can be null when the type or
                // preview check skips the item, and the downloaded event is still raised with that
                // null link.
                ContentReference newAssetLink = await SynchronizeItem(itemMetadata, false, contentid);
                Logger.Information($"Downloaded: '{newAssetLink?.ID}'");
                Logger.Debug($"CymeVex sync: FetchItemReference synchronized new asset. RelativeUrl: {relativeUrl}, ContentLink: {newAssetLink}");

                var imageEventWithLink = new CymeVexImageEventArgs();
                imageEventWithLink.ContentLink = newAssetLink;
                // The downloaded event gets the identity's path and query, while the downloading
                // event got the raw relativeUrl.
                imageEventWithLink.ImageUrl = customIdentity.PathAndQuery;
                _cymeVexEvents.RaiseCymeVexEvent(CymeVexEvents.ImageDownloadedEvent, this, imageEventWithLink);

                return newAssetLink;
            }

            var assetLink = identity.ContentLink;

            IContent mapped;
            try
            {
                // An existing media item is refreshed only with OAuth on; the call blocks on the
                // async SynchronizeItem through Result.
                if (_cymevexSettings.UseOauth &&
                    _contentRepository.TryGet<MediaData>(assetLink, out var media))
                {
                    Logger.Debug($"CymeVex sync: FetchItemReference existing mapping found. Synchronizing linked media {assetLink}");
                    // This has already been downloaded. Run sync.
                    var syncResult = SynchronizeItem(media).Result;
                    if (!string.IsNullOrEmpty(syncResult.Message))
                        Logger.Warning("FetchItemReference: " + syncResult.Message);
                }

                // Media is now checked and synched with latest version. Proceed
                // to fixing the placement if it has moved in CymeVex structure/albums.
                if (!string.IsNullOrEmpty(contentid) && _contentRepository.TryGet(new ContentReference(contentid), out ContentFolder folder) &&
                    _contentRepository.TryGet(assetLink, out mapped) &&
                    mapped.ParentLink.ID != folder.ContentLink.ID)
                {
                    // Reached only when a target folder id is given, that id resolves to a
                    // ContentFolder, and the folder differs from the media's current parent; the
                    // media keeps its link and only its parent changes.
                    Logger.Debug($"CymeVex sync: FetchItemReference moving media {mapped.ContentLink} from {mapped.ParentLink} to {folder.ContentLink}");
                    _contentRepository.Move(mapped.ContentLink, folder.ContentLink, AccessLevel.NoAccess, AccessLevel.NoAccess);
                }
            }
            catch (Exception ex)
            {
                // Failures in the refresh or the move are only logged, and the existing link is
                // still returned.
                Logger.Error($"FetchItemReference: Error syncing asset {assetLink}", ex);
            }
            Logger.Debug($"CymeVex sync: FetchItemReference completed for existing mapping. RelativeUrl: {relativeUrl}, ContentLink: {assetLink}");
            return assetLink;
        }

        /// <summary>
        /// True when downloadOriginal is set; otherwise true when the file name ends with a listed
        /// type followed by .info, ignoring case. With the default list, Logo.SVG.info matches
        /// .svg.info, while photo.jpg.info matches nothing.
        /// </summary>
        public bool CheckFileExtension(string fileName, bool downloadOriginal)
        {
            if (downloadOriginal)
            {
                Logger.Debug("CymeVex sync: CheckFileExtension bypassed due to downloadOriginal=true. FileName: " + fileName);
                return true;
            }

            // Read configured pattern for original download asset
            // If pattern is not set, default to all files that cannot be process by export widget (ex. SVG)
            string[] fileExtensions = (_configuration["CymeVex:FilesNotOpenInExportApi"] ?? DoNotOpenExportWidgetFileTypes)
                .ToLower()
                .Split(',')
                .Select(ext => ext.Trim() + ".info")
                .ToArray();

            foreach (var fileExtension in fileExtensions)
            {
                if (fileName.ToLower().EndsWith(fileExtension ?? ""))
                {
                    Logger.Debug($"CymeVex sync: CheckFileExtension matched extension '{fileExtension}' for file '{fileName}'.");
                    return true;
                }
            }

            Logger.Debug($"CymeVex sync: CheckFileExtension no match for file '{fileName}'.");
            return false;
        }

        /// <summary>
        /// Each element is turned back into JSON text and parsed with System.Text.Json to read
        /// display_name. The first element whose value is exactly Original File is returned, or
        /// null when none matches.
        /// </summary>
        public JsonValue FindJsonObject(IEnumerable<JsonValue> jsonArray)
        {
            var original = jsonArray.FirstOrDefault(jsonValue =>
            {
                using var doc =  JsonDocument.Parse(jsonValue.ToString());
                var root = doc.RootElement;

                if (root.TryGetProperty("display_name", out var displayName))
                {
                    return displayName.GetString() == "Original File";
                }

                return false;
            });

            Logger.Debug($"CymeVex sync: FindJsonObject completed. Found original rendition: {original != null}");
            return original;
        }

    }
}
