/*
 * Talks OAuth 2.0 to the library tenant. AuthorizeAgainstOauth builds the URL that sends a user to
 * the tenant's sign-in with a state id, and the code returned afterwards goes to
 * FetchAccessToken(code). FetchAccessToken() gets a server token through client credentials, and
 * RefreshToken renews a user token. All three token calls post a form through GetResponse, which
 * returns null on any failure.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using Cymevex.Norravan.Plugins.Optimizely.Interfaces;
using Cymevex.Norravan.Plugins.Optimizely.Models;
using EPiServer;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Configuration;
using Json = System.Json;
using Microsoft.AspNetCore.Http;

namespace Cymevex.Norravan.Plugins.Optimizely
{
    [ServiceConfiguration(typeof(IAuthorizationProvider))]
    public class AuthorizationProvider : IAuthorizationProvider, IDisposable
    {
        private static readonly ILogger Logger = EPiServer.Logging.LogManager.GetLogger();

        private readonly ICymeVexSettings _cymeVexSettings;
        private readonly IContentLoader _loader;

        /// <summary>
        /// Setting Path on the UriBuilder replaces any path the tenant URL already has.
        /// </summary>
        private const string AuthorizationPath = "/fotoweb/oauth2/authorize";
        private const string TokenPath = "/fotoweb/oauth2/token";
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly HttpClient _httpClient;

        public AuthorizationProvider(ICymeVexSettings cymeVexSettings, IContentLoader loader, IHttpContextAccessor httpContextAccessor)
        {
            _cymeVexSettings = ICymeVexSettingsExtension.GetCurrentInstance(cymeVexSettings);
            _loader = loader;
            _httpContextAccessor = httpContextAccessor;
            _httpClient = new HttpClient();
            // Every request from this shared client asks for JSON; the client is released in
            // Dispose.
            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        public string AuthorizeAgainstOauth()
        {
            var applicationDetails = new ApplicationDetails(_cymeVexSettings, _loader, _httpContextAccessor);

            // Incomplete configuration is logged and thrown instead of producing an unusable URL.
            if (!applicationDetails.IsValid())
            {
                Logger.Error("Seems like you didn't complete the CymeVex configuration. Missing either ClientId, ClientSecret, RedirectUri, TenantUrl, Presets or all of them. Please check ICymeVexSettings implementation or Web.config Appsettings.");
                throw new MissingConfigurationException("Seems like you didn't complete the CymeVex configuration. Missing either ClientId, ClientSecret, RedirectUri, TenantUrl, Presets or all of them. Please check ICymeVexSettings implementation or Web.config Appsettings.");
            }
            // The state id is sent as the OAuth state parameter, so the callback can be matched to
            // this request.
            var state = State.Create(applicationDetails);

            var uriBuilder = new UriBuilder(applicationDetails.TenantUrl) { Path = AuthorizationPath };
            // Parsing an empty string yields a collection whose ToString URL-encodes each value,
            // so characters such as the colon and slashes in the redirect URI are escaped.
            var query = HttpUtility.ParseQueryString(string.Empty);
            query["response_type"] = "code";
            query["client_id"] = applicationDetails.ClientId;
            query["state"] = state.Id;
            query["redirect_uri"] = applicationDetails.RedirectUri;
            uriBuilder.Query = query.ToString();

            return uriBuilder.Uri.ToString();
        }
        
        /// <summary>
        /// Authorization-code grant: the code comes from the redirect after AuthorizeAgainstOauth,
        /// and the OAuth standard requires redirect_uri to match the one sent there.
        /// </summary>
        public CymeVexResponse FetchAccessToken(string code)
        {
            var applicationDetails = new ApplicationDetails(_cymeVexSettings, _loader, _httpContextAccessor);

            var data = new Dictionary<string, string>
            {
                { "grant_type", "authorization_code" },
                { "code", code },
                { "client_id", applicationDetails.ClientId },
                { "client_secret", applicationDetails.ClientSecret },
                { "redirect_uri", applicationDetails.RedirectUri }
            };

            return GetResponse(data).Result;
        }

        /// <summary>
        /// Client-credentials grant: it uses the server client id and secret instead of the
        /// user-facing pair, and involves no user sign-in.
        /// </summary>
        public CymeVexResponse FetchAccessToken()
        {
            var applicationDetails = new ApplicationDetails(_cymeVexSettings, _loader, _httpContextAccessor);

            var data = new Dictionary<string, string>
            {
                { "grant_type", "client_credentials" },
                { "client_id", applicationDetails.ServerClientId },
                { "client_secret", applicationDetails.ServerClientSecret }
            };

            return GetResponse(data).Result;
        }

        /// <summary>
        /// Refresh grant: it exchanges a refresh token from an earlier response for new tokens
        /// using the user-facing client pair.
        /// </summary>
        public CymeVexResponse RefreshToken(string token)
        {
            var applicationDetails = new ApplicationDetails(_cymeVexSettings, _loader, _httpContextAccessor);

            var data = new Dictionary<string, string>
            {
                { "grant_type", "refresh_token" },
                { "refresh_token", token },
                { "client_id", applicationDetails.ClientId },
                { "client_secret", applicationDetails.ClientSecret }
            };

            return GetResponse(data).Result;
        }

        /// <summary>
        /// Posts to the token path on the settings' tenant URL, not ApplicationDetails.TenantUrl. A
        /// body that is not a JSON object yields null. Any exception in posting, the status check,
        /// parsing or field conversion is logged and also yields null.
        /// </summary>
        private async Task<CymeVexResponse> GetResponse(IDictionary<string, string> query)
        {
            var uriBuilder = new UriBuilder(_cymeVexSettings.CymeVexTenantUrl) { Path = TokenPath };
            
            try
            {
                Logger.Information($"Fetching Accesstoken - data: {query}");
                var response = await _httpClient.PostAsync(uriBuilder.Uri, new FormUrlEncodedContent(query));
                response.EnsureSuccessStatusCode();
                
                var responseContent = Json.JsonValue.Parse(
                    await response.Content.ReadAsStringAsync()) as Json.JsonObject;

                if (responseContent != null)
                {
                    var tokens = new CymeVexResponse
                    {
                        AccessToken = responseContent["access_token"],
                        // A client-credentials answer carries no refresh token.
                        RefreshToken = responseContent.ContainsKey("refresh_token") ? responseContent["refresh_token"] : null,
                        ExpiresInSec = decimal.ToInt32(responseContent["expires_in"]),
                        TokenType = responseContent["token_type"]
                    };

                    Logger.Information($"Response Accesstoken - TokenType: {tokens.TokenType}");
                    return tokens;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Fetching Accesstoken Failed", ex);
                return null;
            }
            return null;
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }

    /// <summary>
    /// Holds the token response fields; ExpiresInSec is the access token lifetime in seconds.
    /// </summary>
    public class CymeVexResponse
    {
       public string AccessToken;
       public string RefreshToken;
       public int ExpiresInSec;
       public string TokenType;
    }
}
