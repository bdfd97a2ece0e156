/*
 * Imports library assets as media content and refreshes earlier imports. SynchronizeAsset looks up
 * a previous import through the identity mapping of the asset's key. If it finds one, it hands off
 * to SynchronizeFile; otherwise it asks the folder resolver for a folder, creates media of a type
 * matching the file extension, downloads the binary into a blob, copies metadata and saves.
 * SynchronizeFile splits the media's stored CymeVexUrl on '|', fetches fresh item metadata and skips unchanged
 * assets unless forced. It then downloads into a writable clone, updates metadata and saves. Both
 * paths either publish or only save, depending on the editor upload setting.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Cymevex.Norravan.Plugins.Optimizely.Interfaces;

using EPiServer;
using EPiServer.Core;
using EPiServer.Framework.Blobs;
using EPiServer.Logging;
using EPiServer.Security;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Microsoft.AspNetCore.Mvc;


namespace Cymevex.Norravan.Plugins.Optimizely
{
    [ServiceConfiguration(typeof(IAssetSynchronizer))]
    public class AssetSynchronizer : IAssetSynchronizer, IDisposable
    {
        private static readonly ILogger Logger = EPiServer.Logging.LogManager.GetLogger();

        private readonly IContentRepository _contentRepository;
        private readonly IBlobFactory _blobFactory;
        private readonly IdentityMappingService _identityMappingService;
        private readonly ICymeVexSettingsManager _cymevexSettingsManager;
        /// <summary>
        /// Two library clients are held: _downloadHttpClient supplies download-API streams and
        /// _itemHttpClient fetches item metadata.
        /// </summary>
        private readonly ICymeVexHttpClient _downloadHttpClient;
        private readonly ICymeVexSettings _cymevexSettings;
        private readonly IMetadataSynchronizer _metadataSynchronizer;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly IFolderResolver _folderResolver;
        private readonly IUrlSegmentCreator _urlSegmentCreator;
        private readonly ICymeVexHttpClient _itemHttpClient;
        private readonly ContentMediaResolver _contentMediaResolver;
        private readonly UIOptions _uIOptions;
        private readonly HttpClient _httpClient;

        public AssetSynchronizer(IContentRepository contentRepository,
            IBlobFactory blobFactory,
            IdentityMappingService identityMappingService,
            ICymeVexSettings cymevexSettings,
            ICymeVexSettingsManager cymevexSettingsManager,
            ICymeVexHttpClient downloadHttpClient,
            IMetadataSynchronizer metadataSynchronizer,
            IContentTypeRepository contentTypeRepository,
            IFolderResolver folderResolver,
            IUrlSegmentCreator urlSegmentCreator,
            ICymeVexHttpClient itemHttpClient,
            ContentMediaResolver contentMediaResolver,
            UIOptions uIOptions)
        {
            _contentRepository = contentRepository;
            _blobFactory = blobFactory;
            _identityMappingService = identityMappingService;
            _cymevexSettingsManager = cymevexSettingsManager;
            _downloadHttpClient = downloadHttpClient;
            // Settings are resolved once here. They supply the tenant URL for GetAbsoluteUrl and
            // serve as the default settings in SynchronizeFile.
            _cymevexSettings = ICymeVexSettingsExtension.GetCurrentInstance(cymevexSettings);
            _metadataSynchronizer = metadataSynchronizer;
            _contentTypeRepository = contentTypeRepository;
            _folderResolver = folderResolver;
            _urlSegmentCreator = urlSegmentCreator;
            _itemHttpClient = itemHttpClient;
            _contentMediaResolver = contentMediaResolver;
            _uIOptions = uIOptions;
            // This private client serves the direct downloads in GetImageStreamAsync and is
            // released in Dispose.
            _httpClient = new HttpClient();
        }

        /// <summary>
        /// The returned key is the identity-mapping key that a new import is mapped under. The pipe
        /// format that SynchronizeFile splits is what the import stores in CymeVexUrl.
        /// </summary>
        private string GetIdentityKey(CymeVexItemMetadata dataItem)
        {
            // Shortcut for model items since we want customers to customize templates as they want whereas we cant really do any good auto:ing of metadata when people have their own exports
            if (dataItem.IsCustomExport)
                return dataItem.PreviewUrl;

            return dataItem.Url;
        }

        /// <summary>
        /// Returns the link of the existing or new media. It returns
        /// ContentReference.EmptyReference when no media type matches the extension, and null when
        /// the download fails. For an existing import the result of SynchronizeFile is ignored, so
        /// a skipped or failed refresh still returns the old link.
        /// </summary>
        public async Task<ContentReference> SynchronizeAsset(AssetInformation assetInformation, CymeVexItemMetadata dataItem, bool forceUpdate, string contentid)
        {
            MediaData imageContent;
            Uri identityUri;
            MappedIdentity identity = null;

            var identityKey = GetIdentityKey(dataItem);

            // Assets that were imported before are looked up through their identity mapping
            if (Uri.TryCreate(identityKey, UriKind.Absolute, out identityUri))
            {
                identity = _identityMappingService.Get(identityUri, false);
            }

            if (identity != null)
            {
                // If the mapped content no longer loads as media, the code falls through and
                // imports a new copy.
                imageContent = _contentRepository.Get<IContent>(identity.ContentGuid) as MediaData;
                if (imageContent != null)
                {
                    var cymeVexUrl = (imageContent as ICymeVexMedia)?.CymeVexUrl;
                    await SynchronizeFile(imageContent, string.IsNullOrEmpty(cymeVexUrl) ? identityKey : cymeVexUrl, forceUpdate, contentid);
                    return imageContent.ContentLink;
                }
            }

            var folderReference = _folderResolver.GetAssetFolder(assetInformation, dataItem, contentid);

            // Figure out which media type to use for the new content
            var mediaType = _contentMediaResolver.GetFirstMatching(Path.GetExtension(dataItem.Filename));
            var contentType = mediaType == null ? null : _contentTypeRepository.Load(mediaType);
            if (contentType == null)
                return ContentReference.EmptyReference; // Failed to find a media type for the file

            // GetDefault only builds an unsaved instance; no content item is stored until Save, so
            // the early returns below leave no media item behind.
            imageContent = _contentRepository.GetDefault<MediaData>(folderReference, contentType.ID);
            imageContent.Name = dataItem.Filename;

            // Media types that do not implement ICymeVexMedia are imported without the library id
            // and URL.
            if (imageContent is ICymeVexMedia cymeVexMedia)
            {
                cymeVexMedia.CymeVexId = dataItem.ItemId;
                cymeVexMedia.CymeVexUrl = string.Join("|", dataItem.Url, dataItem.PreviewUrl,
                    dataItem.IsCustomExport ? "ExportWidget" : dataItem.IsDownloadAPI ? "DownloadAPI" : "", SiteDefinition.Current.Id);
            }

            var previewUrl = dataItem.PreviewUrl;
          
            // Both blob helpers return true when the download failed, so a true result aborts the
            // import with null.
            if (dataItem.IsDownloadAPI)
            {
                if (await SynchronizeBlobDownloadAPI(previewUrl, imageContent))
                {
                    Logger.Debug("CymeVex integration: Failed to synchronize assets thru downloadAPI blob for filename: " + imageContent.Name);
                    return null;
                }
            }
            else if (await SynchronizeBlob(previewUrl, imageContent))
            {
                Logger.Debug("CymeVex integration: Failed to synchronize assets blob for filename: " + imageContent.Name);
                return null;
            }

            _metadataSynchronizer.SynchronizeMetadata(imageContent, dataItem);
            ICymeVexMedia importedMedia = imageContent as ICymeVexMedia;
            // The stored modified date is what ModifiedSinceLastImport compares against on later
            // refreshes; media types without ICymeVexMedia have none to store.
            if (importedMedia != null)
                importedMedia.CymeVexModifiedDate = dataItem.Modified;
            // AccessLevel.NoAccess saves without checking the current user's access rights.
            _contentRepository.Save(imageContent, GetSaveAction(), AccessLevel.NoAccess);
            if (identityUri != null)
                _identityMappingService.MapContent(identityUri, imageContent);

            return imageContent.ContentLink;
        }

        private string ChangeExtension(string filename, string extension)
        {
            if (filename.EndsWith(extension))
                return filename;

            var fileInfo = new FileInfo(filename);
            return filename.Replace(fileInfo.Extension, extension);
        }

        /// <summary>
        /// Gets the stream from the library client for the absolute preview URL. It returns true
        /// when no stream came back, and false once the blob is written and attached. The blob
        /// extension comes from the media's current Name.
        /// </summary>
        private async Task<bool> SynchronizeBlobDownloadAPI(string url, MediaData imageContent)
        {
            var absoluteUrl = GetAbsoluteUrl(url);
            using (var stream = await _downloadHttpClient.GetDownloadStream(absoluteUrl))
            {
                if (stream == null)
                    return true;

                var blob = _blobFactory.CreateBlob(imageContent.BinaryDataContainer, Path.GetExtension(imageContent.Name));
                blob.Write(stream);

                imageContent.BinaryData = blob;
            }
            return false;
        }

        /// <summary>
        /// Same contract as SynchronizeBlobDownloadAPI, but the bytes come from a plain HTTP GET
        /// through GetImageStreamAsync.
        /// </summary>
        private async Task<bool> SynchronizeBlob(string url, MediaData imageContent)
        {
            var absoluteUrl = GetAbsoluteUrl(url);
            using (var stream = await GetImageStreamAsync(absoluteUrl))
            {
                if (stream == null)
                    return true;

                var blob = _blobFactory.CreateBlob(imageContent.BinaryDataContainer, Path.GetExtension(imageContent.Name));
                blob.Write(stream);

                imageContent.BinaryData = blob;
            }

            return false;
        }

        /// <summary>
        /// Buffers the whole response in memory and rewinds it so blob.Write reads from the start.
        /// Any failure, including a non-success status, disposes the buffer and yields null.
        /// </summary>
        private async Task<Stream> GetImageStreamAsync(string url)
        {
            var memoryStream = new MemoryStream();

            try
            {
                using var response = await _httpClient.GetAsync(url);
                response.EnsureSuccessStatusCode();

                using var responseStream = await response.Content.ReadAsStreamAsync();
                await responseStream.CopyToAsync(memoryStream);

                memoryStream.Seek(0, SeekOrigin.Begin);
            }
            catch
            {
                await memoryStream.DisposeAsync();
                memoryStream = null;
            }

            return memoryStream;
        }

        public async Task<bool> SynchronizeFile(MediaData file, string itemUrl, bool forceUpdate, string contentid)
        {
            // The expected shape is item|preview, optionally followed by a mode and a site GUID,
            // such as "item|preview|DownloadAPI|guid". With fewer than two parts the method
            // returns false without touching the content.
            var splitUrl = itemUrl.Split('|');
            ICymeVexSettings cymevexSettings = _cymevexSettings;
            
            if (splitUrl.Length < 2)
            {
                Logger.Debug("CymeVex integration: CymeVex Url was not in correct format : " + file.Name);
                return false;
            }

            // A parsable GUID in the fourth part switches the item lookup to that site's settings
            // when a config with settings exists; otherwise the defaults stay.
            if (splitUrl.Length > 3 && !string.IsNullOrEmpty(splitUrl[3]) && Guid.TryParse(splitUrl[3], out var siteGuid))
            {
                var config = _cymevexSettingsManager.GetConfigBySite(siteGuid);
                if (config?.Settings != null)
                {
                    cymevexSettings = config?.Settings;
                }
            }
            
            // Only this metadata call uses the site settings. GetAbsoluteUrl still resolves
            // relative preview URLs against the default tenant URL.
            var itemMetadata = await _itemHttpClient.GetItem(splitUrl[0], file.ContentLink, cymevexSettings);
            // The preview URL from the key replaces whatever the item lookup returned.
            itemMetadata.PreviewUrl = splitUrl[1];
            
            // Backwards compatibility measure. Needed to make asset pane work and still supporyt "the old way of exporting images"
            if (splitUrl.Length > 2)
            {
                // A third part other than these two words clears both flags. With only two parts,
                // both flags keep the values GetItem set.
                itemMetadata.IsCustomExport = splitUrl[2] == "ExportWidget";
                itemMetadata.IsDownloadAPI = splitUrl[2] == "DownloadAPI";
            }
            
            // Skip the whole syncrhonization process if CymeVex asset has not been modified since the last time it got imported (since there won't have been any changes in the image anyway
            if (!forceUpdate && !ModifiedSinceLastImport(itemMetadata.Filename, itemMetadata.Modified, file))
            {
                Logger.Debug("CymeVex integration: Skipped synchronizing asset that has not been changed in CymeVex with filename: " + file.Name);
                return false;
            }

            // Content loaded from the repository is read-only, so all edits go to a writable
            // clone.
            var imageContent = file.CreateWritableClone() as MediaData;
            // Renaming to the library filename also sets the extension used for the new blob.
            imageContent.Name = itemMetadata.Filename;

          
            // Critical step. Retrieve the data from CymeVex and put it in a blob
            if (itemMetadata.IsDownloadAPI)
            {
                
                if (await SynchronizeBlobDownloadAPI(itemMetadata.PreviewUrl, imageContent))
                {
                    Logger.Debug("CymeVex integration: Failed to synchronize assets thru downloadAPI blob for filename: " + file.Name);
                    return false;
                }
            }
            else if (await SynchronizeBlob(itemMetadata.PreviewUrl, imageContent))
            {
                Logger.Debug("CymeVex integration: Failed to synchronize assets blob for filename: " + file.Name);
                return false;
            }

            // This step will prefill the new image with metadata from CymeVex. You probably want to use your own implementation to prefill the image with other metadata you might have.
            _metadataSynchronizer.SynchronizeMetadata(imageContent, itemMetadata);
            ICymeVexMedia cymeVexMedia = imageContent as ICymeVexMedia;
            if (cymeVexMedia != null)
                cymeVexMedia.CymeVexModifiedDate = itemMetadata.Modified;
            // Save and optionally publish depending on editor settings
            _contentRepository.Save(imageContent, GetSaveAction(), AccessLevel.NoAccess);
            // True only when the asset was downloaded and saved. False covers a bad key, an
            // unchanged asset and a failed download alike.
            return true;
        }

        private EPiServer.DataAccess.SaveAction GetSaveAction()
        {
            if (_uIOptions.AutoPublishMediaOnUpload) return EPiServer.DataAccess.SaveAction.Publish;
            return EPiServer.DataAccess.SaveAction.Save;
        }

        /// <summary>
        /// Returns false only when the media already stores a modified date at or after the
        /// library's; equal dates count as unchanged. Types without ICymeVexMedia always count as
        /// modified, so they are downloaded again on every refresh.
        /// </summary>
        private bool ModifiedSinceLastImport(string imageName, DateTime modifiedDate, MediaData imageContent)
        {
            if (imageContent is ICymeVexMedia cymeVexMedia)
            {
                if (cymeVexMedia.CymeVexModifiedDate >= modifiedDate)
                {
                    Logger.Debug("CymeVex integration: Skipped synchronizing asset with name: " + imageName + " since it has not been modified.");
                    return false;
                }
            }
            else
            {
                Logger.Warning("CymeVex integration: Could not find CymeVexModifiedDate on image content type. Will always sync items regardless of if they are modified or not.");
            }
            return true;
        }

        /// <summary>
        /// Any URL not starting with "http" (which also covers "https") is appended to the tenant
        /// URL as it stands. For example, "/x.jpg" becomes the tenant URL plus "/x.jpg", with no
        /// slash handling.
        /// </summary>
        private string GetAbsoluteUrl(string relativeUrl)
        {
            if (!relativeUrl.StartsWith("http"))
            {
                return _cymevexSettings.CymeVexTenantUrl + relativeUrl;
            }
            return relativeUrl;
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
