/*
 * Sends requests to the asset library's HTTP API to list assets, fetch one asset's metadata,
 * resolve a rendition link, start an export and download the file. Each method builds the request
 * URL and adds a bearer token when OAuth is on. It also sets an endpoint-specific vendor Accept
 * type, maps error status codes to exceptions, and parses the JSON body. The token is cached on
 * the shared settings instance and fetched again from the authorization provider once it expires.
 * A 404 on an asset or download raises the image-deleted event before throwing. The one HttpClient
 * is created by this class and released in Dispose.
 */
using EPiServer.Core;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using Cymevex.Norravan.Plugins.Optimizely.Events;
using Cymevex.Norravan.Plugins.Optimizely.Interfaces;
using System;
using System.IO;
using System.Json;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Cymevex.Norravan.Plugins.Optimizely
{
    /// <summary>
    /// Registered as the implementation of ICymeVexHttpClient in the service container.
    /// </summary>
    [ServiceConfiguration(typeof(ICymeVexHttpClient))]
    public class CymeVexHttpClient : ICymeVexHttpClient, IDisposable
    {
        private static readonly ILogger Logger = LogManager.GetLogger();
        /// <summary>
        /// Set once in the constructor from GetCurrentInstance. It also holds the cached access
        /// token and its expiry, which GetServerAccessToken reads and writes.
        /// </summary>
        private readonly ICymeVexSettings _cymevexSettings;
        private readonly CymeVexEvents _cymeVexEvents;
        private readonly EPiServer.Web.SiteDefinition _siteDefinition;
        private readonly IAuthorizationProvider _authorizationProvider;
        /// <summary>
        /// Created in the constructor and reused for every request until Dispose.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Vendor media types sent as Accept headers, and for renditions as the request content
        /// type, to select the response shape of each endpoint.
        /// </summary>
        private const string ListResponseType = "application/vnd.cymevex.assetlist+json";
        private const string SingleResponseType = "application/vnd.cymevex.asset+json";
        private const string ExportResponseType = "application/vnd.cymevex.export-data+json";
        private const string RenditionAccept = "application/vnd.cymevex.rendition-response+json";
        private const string RenditionContentType = "application/vnd.cymevex.rendition-request+json";

        public CymeVexHttpClient(ICymeVexSettings cymevexSettings, CymeVexEvents cymeVexEvents, EPiServer.Web.SiteDefinition siteDefinition, IAuthorizationProvider authorizationProvider)
        {
            // Methods that take no site-specific settings read every value, including the token
            // cache, from this resolved instance.
            _cymevexSettings = cymevexSettings.GetCurrentInstance();
            _cymeVexEvents = cymeVexEvents;
            _siteDefinition = siteDefinition;
            _authorizationProvider = authorizationProvider;
            _httpClient = new HttpClient();
            Logger.Debug($"CymeVex Integration: {nameof(CymeVexHttpClient)} initialized. OAuth enabled: {_cymevexSettings.UseOauth}");
        }

        /// <summary>
        /// Fetches one page of the asset list. The returned wrapper keeps the raw JSON, so items
        /// are parsed only when its GetItems is enumerated.
        /// </summary>
        public async Task<CymeVexItemListMetadata> GetItems(string archivePagingUrl)
        {
            var getItemsUrl = GetAbsoluteUrl(archivePagingUrl);
            Logger.Debug($"CymeVex Integration: GetItems request started. Url: {getItemsUrl}");
            var getItemsRequest = new HttpRequestMessage { RequestUri = new Uri(getItemsUrl) };
            if (_cymevexSettings.UseOauth)
            {
                // The token is reused from the cache or fetched just before the request is sent.
                getItemsRequest.Headers.Add("Authorization", "Bearer " + GetServerAccessToken());
                Logger.Debug("CymeVex Integration: GetItems using OAuth authorization header.");
            }

            getItemsRequest.Headers.Add("Accept", ListResponseType);
            var response = await _httpClient.SendAsync(getItemsRequest);
            Logger.Debug($"CymeVex Integration: GetItems response received. Url: {getItemsUrl}, StatusCode: {response.StatusCode}");
            // Any non-success status is logged and thrown as a plain Exception, so no partial page
            // reaches the caller.
            if (!response.IsSuccessStatusCode)
            {
                var error = $"CymeVex Integration: Failed calling CymeVex {getItemsUrl}. Status code is: {response.StatusCode}";
                Logger.Error(error);
                throw new Exception(error);

            }

            // A body that parses to something other than a JSON object becomes null through the as
            // cast, and the wrapper then holds null.
            var metadata = CymeVexItemListMetadata.ParseFromJson(JsonObject.Parse(await response.Content.ReadAsStringAsync()) as JsonObject);
            Logger.Debug($"CymeVex Integration: GetItems parsed response successfully. Url: {getItemsUrl}");
            return metadata;
        }


        /// <summary>
        /// Posts the rendition link in a JSON body with one href field to the rendition service.
        /// Returns the href field of the JSON response.
        /// </summary>
        public async Task<string> GetRendition(string renditionserviceurl, string renditionurl)
        {
            var getRenditionurl = GetAbsoluteUrl(renditionserviceurl);
            Logger.Debug($"CymeVex Integration: GetRendition request started. ServiceUrl: {getRenditionurl}, RenditionUrl: {renditionurl}");
            var getRenditionRequest = new HttpRequestMessage
            {
                RequestUri = new Uri(getRenditionurl),
                Method = HttpMethod.Post
            };
            if (_cymevexSettings.UseOauth)
            {
                getRenditionRequest.Headers.Add("Authorization", "Bearer " + GetServerAccessToken());
                Logger.Debug("CymeVex Integration: GetRendition using OAuth authorization header.");
            }

            getRenditionRequest.Headers.Add("Accept", RenditionAccept);
            // The body has the shape { "href": "<renditionurl>" } and is built by string
            // concatenation.
            var json = "{ \"href\": \"" + renditionurl + "\"}";
            getRenditionRequest.Content = new StringContent(json, Encoding.UTF8, RenditionContentType);

            var response = await _httpClient.SendAsync(getRenditionRequest);
            Logger.Debug($"CymeVex Integration: GetRendition response received. Url: {getRenditionurl}, StatusCode: {response.StatusCode}");
            if (!response.IsSuccessStatusCode)
            {
                var error = $"CymeVex Integration: Failed calling CymeVex Rendition {getRenditionurl}. Status code is: {response.StatusCode}";
                Logger.Error(error);
                throw new Exception(error);
            }

            var metadata = JsonObject.Parse(await response.Content.ReadAsStringAsync()) as JsonObject;
            Logger.Debug($"CymeVex Integration: GetRendition parsed response successfully. Url: {getRenditionurl}");
            // The JsonValue at href is converted to the string return value implicitly.
            return metadata["href"];
        }
        
        /// <summary>
        /// Fetches one asset's metadata. The optional settings supply another site's OAuth flag,
        /// preferred width and tenant URL, and fall back to the instance settings. URL resolution
        /// and the token still use the instance settings. contentLink is only passed on in the
        /// deleted event.
        /// </summary>
        public async Task<CymeVexItemMetadata> GetItem(string itemUrl,  ContentReference contentLink, ICymeVexSettings siteSpecificCymevexSettings = null)
        {
            if (siteSpecificCymevexSettings == null)
                siteSpecificCymevexSettings = _cymevexSettings;

            var getItemUrl = GetAbsoluteUrl(itemUrl);

            Logger.Debug($"CymeVex Integration: GetItem request started. Url: {getItemUrl}, ContentLink: {contentLink}");
            var httpRequestMessage = new HttpRequestMessage { RequestUri = new Uri(getItemUrl) };
            if (siteSpecificCymevexSettings.UseOauth)
            {
                httpRequestMessage.Headers.Add("Authorization", "Bearer " + GetServerAccessToken());
                Logger.Debug("CymeVex Integration: GetItem using OAuth authorization header.");
            }

            httpRequestMessage.Headers.Add("Accept", SingleResponseType);
            var response = await _httpClient.SendAsync(httpRequestMessage);
            Logger.Debug($"CymeVex Integration: GetItem response received. Url: {getItemUrl}, StatusCode: {response.StatusCode}");
            // 404 raises ImageDeletedEvent with the original URL and content link, then throws
            // FileNotFoundException. 401 and 500 get their own exceptions, and any other failure
            // status a plain Exception; only a success reaches the parse step below.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                var deletedEventArgs = new CymeVexImageEventArgs { ImageUrl = itemUrl, ContentLink = contentLink };
                _cymeVexEvents.RaiseCymeVexEvent(CymeVexEvents.ImageDeletedEvent, this, deletedEventArgs);
                throw new FileNotFoundException("File not found " + itemUrl);
            }
            else if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new UnauthorizedAccessException(getItemUrl + " is Unauthorized, check configuration ServerClientID and ServerClientSercret");
            }
            else if (response.StatusCode == HttpStatusCode.InternalServerError)
            {
                throw new Exception(getItemUrl + " throwed InternalServerError, check configuration");
            }
            else if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"CymeVex Integration: Failed calling CymeVex {getItemUrl}. Status code is: {response.StatusCode}");
            }

            var metadata = JsonObject.Parse(await response.Content.ReadAsStringAsync()) as JsonObject;
            Logger.Debug($"CymeVex Integration: GetItem parsed response successfully. Url: {getItemUrl}");
            // Preview selection and the Url prefix follow the chosen settings, not necessarily the
            // instance settings.
            return CymeVexItemMetadata.ParseFromJson(metadata, siteSpecificCymevexSettings.PreferredDownloadWidth, siteSpecificCymevexSettings.CymeVexTenantUrl);
        }

        /// <summary>
        /// Blocks on an EXPORT request for the asset at metadata.Url, asking for an image no wider
        /// than the preferred width. Writes the returned link into PreviewUrl of the same object it
        /// returns.
        /// </summary>
        public CymeVexItemMetadata GetExport(CymeVexItemMetadata metadata)
        {
            Logger.Debug($"CymeVex Integration: GetExport request started. Url: {metadata?.Url}, Width: {metadata?.Width}");

            // metadata.Url must already be absolute, because the Uri constructor throws on a
            // relative string. EXPORT is a custom HTTP method, not a standard one.
            var exportRequest = new HttpRequestMessage { RequestUri = new Uri(metadata.Url), Method = new HttpMethod("EXPORT") };
            if (_cymevexSettings.UseOauth)
            {
                exportRequest.Headers.Add("Authorization", "Bearer " + GetServerAccessToken());
                Logger.Debug("CymeVex Integration: GetExport using OAuth authorization header.");
            }

            exportRequest.Headers.Add("Accept", ExportResponseType);

            // Width must hold an integer string, otherwise int.Parse throws. For example, width
            // 4000 with preferred width 1920 sends 1920, while width 800 sends 800.
            var actualWidth = int.Parse(metadata.Width);
            int cappedWidth;
            if (actualWidth < _cymevexSettings.PreferredDownloadWidth)
                cappedWidth = actualWidth;
            else
                cappedWidth = _cymevexSettings.PreferredDownloadWidth;

            Logger.Debug($"CymeVex Integration: GetExport resolved parameters. MetadataUrl: {metadata?.Url}, MetadataWidth: {metadata?.Width}, ResolvedWidth: {cappedWidth}, PreferredDownloadWidth: {_cymevexSettings.PreferredDownloadWidth}, SiteUrl: {_siteDefinition.SiteUrl}, PresetUrl: {_cymevexSettings.PresetUrl}");
            // The body carries the capped width, a height of 0, the site URL as publication and
            // the configured preset URL.
            var json = "{ \"width\": " + cappedWidth + ", \"height\": 0, \"publication\": \"" + _siteDefinition.SiteUrl + "\", \"preset\": \"" + _cymevexSettings.PresetUrl + "\"}";
            exportRequest.Content = new StringContent(json, Encoding.UTF8, "application/vnd.cymevex.export-request+json");

            // Kör anropet synkront
            var response = _httpClient.SendAsync(exportRequest).Result;
            Logger.Debug($"CymeVex Integration: GetExport response received. Url: {metadata.Url}, StatusCode: {response.StatusCode}");

            // The server's response body is added to the exception message so the reason for
            // rejection is visible.
            if (!response.IsSuccessStatusCode)
            {
                var errResult = response.Content.ReadAsStringAsync().Result;
                throw new Exception("CymeVex Integration: Failed calling Export API on " + metadata.Url + " - Status code is: " + response.StatusCode.ToString() + ". " + errResult + ", check export presets, Appsettings PreferredDownloadWidth needs to be less or equal the presets width.");
            }

            // Läs in export metadata synkront
            var result = response.Content.ReadAsStringAsync().Result;
            var jsonResult = JsonObject.Parse(result) as JsonObject;
            // The link is read from the normal entry under image in the export object of the
            // response.
            metadata.PreviewUrl = jsonResult?["export"]?["image"]?["normal"];

            Logger.Debug($"CymeVex Integration: GetExport parsed response successfully. PreviewUrl: {metadata.PreviewUrl}");
            return metadata;
        }
        

        /// <summary>
        /// Downloads the asset binary and polls while the server answers 201 or 202. The try count
        /// travels through the recursion, and the call numbered 31 throws before sending. That
        /// allows at most 30 requests, with 200 ms pauses between them, about 6 seconds of waiting
        /// in all.
        /// </summary>
        public async Task<Stream> GetDownloadStream(string absoluteUrl, ICymeVexSettings siteSpecificCymevexSettings = null, int numberOfTries = 0)
        {
            numberOfTries++;
            Logger.Debug($"CymeVex Integration: GetDownloadStream request started. Url: {absoluteUrl}, Try: {numberOfTries}");
            // numberOfTries starts at 0 and becomes 1 on the first call. A count of 31 is
            // therefore the first one that aborts.
            if (numberOfTries > 30)
                throw new Exception($"Cymevex download aborted: over {numberOfTries} tries to { absoluteUrl}");

            // The URL is not passed through GetAbsoluteUrl, so callers must supply an absolute
            // one.
            if (siteSpecificCymevexSettings == null) siteSpecificCymevexSettings = _cymevexSettings;

            var downloadRequest = new HttpRequestMessage { RequestUri = new Uri(absoluteUrl), Method = HttpMethod.Get};
            if (siteSpecificCymevexSettings.UseOauth)
            {
                downloadRequest.Headers.Add("Authorization", "Bearer " + GetServerAccessToken());
                Logger.Debug("CymeVex Integration: GetDownloadStream using OAuth authorization header.");
            }

            var response = await _httpClient.SendAsync(downloadRequest);
            Logger.Debug($"CymeVex Integration: GetDownloadStream response received. Url: {absoluteUrl}, StatusCode: {response.StatusCode}, Try: {numberOfTries}");
            // The deleted event gets a null content link because only the URL is known here.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                var deletedEventArgs = new CymeVexImageEventArgs { ImageUrl = absoluteUrl, ContentLink = null };
                _cymeVexEvents.RaiseCymeVexEvent(CymeVexEvents.ImageDeletedEvent, this, deletedEventArgs);
                throw new FileNotFoundException("File not found " +  absoluteUrl);
            }
            else if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new UnauthorizedAccessException(absoluteUrl + " is Unauthorized, check configuration ServerClientID and ServerClientSercret");
            }
            else if (response.StatusCode == HttpStatusCode.InternalServerError)
            {
                throw new Exception(absoluteUrl + " throwed InternalServerError, check configuration");
            }
            else if (response.StatusCode == HttpStatusCode.Created)
            {
                // 201 means the file is still being prepared. The method waits and calls itself
                // with the incremented count carried forward.
                Logger.Debug($"CymeVex Integration: GetDownloadStream received Created. Retrying after delay. Url: {absoluteUrl}, Try: {numberOfTries}");
                System.Threading.Thread.Sleep(200);
                return await GetDownloadStream(absoluteUrl, siteSpecificCymevexSettings, numberOfTries);
                
            }
            else if (response.StatusCode == HttpStatusCode.Accepted)
            {
                // 202 is handled the same way as 201.
                Logger.Debug($"CymeVex Integration: GetDownloadStream received Accepted. Retrying after delay. Url: {absoluteUrl}, Try: {numberOfTries}");
                System.Threading.Thread.Sleep(200);
                return await GetDownloadStream(absoluteUrl, siteSpecificCymevexSettings, numberOfTries);
            }
            else if (response.StatusCode == HttpStatusCode.OK)
            {
                Logger.Debug($"CymeVex Integration: GetDownloadStream succeeded. Url: {absoluteUrl}, Try: {numberOfTries}");
                // Only 200 returns content, as the response's stream.
                return await response.Content.ReadAsStreamAsync();
            }
            // Any other status, such as 204 or 403, ends here without a retry.
            throw new Exception($"The Download API could not download the asset, we tryed {numberOfTries} times.");
        }

        /// <summary>
        /// Returns the cached token while its expiry lies in the future. Otherwise it fetches a new
        /// token synchronously and stores the token and its expiry on the shared settings. For
        /// example, ExpiresInSec 3600 fetched at time T is reused until T plus one hour, in local
        /// time.
        /// </summary>
        private string GetServerAccessToken()
        {
            if (_cymevexSettings.ServerAccessToken != null && _cymevexSettings.ServerAccessTokenExpireTime > DateTime.Now)
            {
                Logger.Debug($"CymeVex Integration: Reusing cached server access token. Expires: {_cymevexSettings.ServerAccessTokenExpireTime:O}");
                return _cymevexSettings.ServerAccessToken;
            }

            Logger.Debug("CymeVex Integration: Fetching new server access token.");
            var token = _authorizationProvider.FetchAccessToken();
            _cymevexSettings.ServerAccessToken = token.AccessToken;
            _cymevexSettings.ServerAccessTokenExpireTime = DateTime.Now.AddSeconds(token.ExpiresInSec);
            Logger.Debug($"CymeVex Integration: Cached new server access token. Expires: {_cymevexSettings.ServerAccessTokenExpireTime:O}");
            return _cymevexSettings.ServerAccessToken;
        }
        /// <summary>
        /// A string starting with http, which includes https, is returned unchanged. Anything else
        /// is appended to the tenant URL as is, with no slash added. A null argument throws
        /// NullReferenceException.
        /// </summary>
        private string GetAbsoluteUrl(string relativeUrl)
        {
            if (!relativeUrl.StartsWith("http"))
            {
                var absoluteUrl = _cymevexSettings.CymeVexTenantUrl + relativeUrl;
                Logger.Debug($"CymeVex Integration: Resolved relative url '{relativeUrl}' to '{absoluteUrl}'");
                return absoluteUrl;
            }

            Logger.Debug("CymeVex Integration: Url is already absolute: " + relativeUrl);
            return relativeUrl;
        }

        /// <summary>
        /// Releases the HttpClient created in the constructor.
        /// </summary>
        public void Dispose()
        {
            Logger.Debug("CymeVex Integration: Disposing CymeVexHttpClient");
            _httpClient?.Dispose();
        }
    }
}
