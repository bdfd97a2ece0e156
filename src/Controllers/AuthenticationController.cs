/*
 * Signs editors in to the tenant over OAuth and brings tenant assets into the CMS for the editor.
 * Login gets the authorize URL from the authorization provider, keeps its state in a browser
 * cookie and redirects. Callback checks the code and state, exchanges the code for tokens, writes
 * the access token into a cookie per user and site, and saves the refresh token in the user's
 * profile string under the site id. Refresh reads that string back and returns a new access token,
 * or "login". Fetch and FetchCF check the extension and the configuration, then ask the
 * synchronizer for a content reference and return its id or TinyMCE HTML.
 */
using Cymevex.Norravan.Plugins.Optimizely.Interfaces;
using Cymevex.Norravan.Plugins.Optimizely.Models;
using Cymevex.Norravan.Plugins.Optimizely.Tinymce;
using EPiServer;
using EPiServer.Core;
using EPiServer.Logging;
using EPiServer.Security;
using EPiServer.Shell;
using EPiServer.Shell.Configuration;
using EPiServer.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;

namespace Cymevex.Norravan.Plugins.Optimizely.Controllers
{
    public class AuthenticationController : Controller
    {
        private readonly IAuthorizationProvider _authorizationProvider;
        private readonly ICymeVexSynchronizer _cymevexSynchronizer;
        private readonly ICymeVexTinyMceTemplateResolver _cymevexTinyMceTemplateResolver;
        private readonly ICymeVexSettings _cymevexSettings;
        private readonly IContentLoader _contentLoader;
        private readonly IConfiguration _configuration;
        private readonly ICymevexUserDataService _cymevexUserDataService;
        private readonly IHttpContextAccessor _httpContextAccessor;

        private readonly ILogger _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Holds the OAuth state from Login so that Callback accepts only the answer to a sign-in
        /// started in the same browser.
        /// </summary>
        private const string StateCookieName = "cymevex-oauth-state";


        public AuthenticationController(IAuthorizationProvider authorizationProvider, ICymeVexSynchronizer cymevexSynchronizer, ICymeVexTinyMceTemplateResolver cymevexTinyMceTemplateResolver, ICymeVexSettings cymevexSettings, IContentLoader contentLoader, IConfiguration configuration, ICymevexUserDataService cymevexUserDataService, IHttpContextAccessor httpContextAccessor)
        {
            _authorizationProvider = authorizationProvider;
            _cymevexSynchronizer = cymevexSynchronizer;
            _cymevexTinyMceTemplateResolver = cymevexTinyMceTemplateResolver;
            // Keeps the instance returned by GetCurrentInstance rather than the injected object,
            // so all later checks in this controller read that one instance.
            _cymevexSettings = cymevexSettings.GetCurrentInstance();
            _contentLoader = contentLoader;
            _configuration = configuration;
            _cymevexUserDataService = cymevexUserDataService;
            _httpContextAccessor = httpContextAccessor;
        }
        // GET: Authentication
        public ActionResult Index()
        {
            return Content("Hello World");
        }

        [Authorize(Roles = "Administrators, CmsAdmins, CmsEditors, WebAdmins, WebEditors")]
        public ActionResult Login()
        {
            _logger.Information("Login: init");

            // The URL must be absolute and carry a "state" query parameter, because the next line
            // parses it with new Uri and reads that value.
            var url = _authorizationProvider.AuthorizeAgainstOauth();
            // The state sent to the tenant is kept in this browser, so Callback takes only the answer to this sign-in.
            Response.Cookies.Append(StateCookieName, HttpUtility.ParseQueryString(new Uri(url).Query)["state"], new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Lax });

            _logger.Information("Login: redirect to " + url);

            return Redirect(url);
        }

        [Authorize]
        public ActionResult Callback(string code, string state)
        {
            _logger.Information("Callback: init");


            // Without a code, the tenant's "error" and "error_description" query values are shown
            // if present; otherwise a generic message is returned.
            if (code == null)
            {
                var q = HttpUtility.ParseQueryString(_httpContextAccessor.HttpContext.Request.QueryString.ToString());

                if (q["error"] != null)
                {
                    _logger.Information("Callback: error found in querystring");
                    return Content("An error occured: " + q["error"] + " - " + q["error_description"]);
                }
                _logger.Information("Callback: wrong parameters");
                return Content("An error occured, wrong parameters were sent. Try closing the browser window and try again.");
            }

            // A missing cookie gives null, which never equals a non-empty state, so a callback in
            // a browser that did not run Login is rejected.
            if (string.IsNullOrEmpty(state) || state != Request.Cookies[StateCookieName])
            {
                _logger.Information("Callback: state does not match the sign-in started in this browser");
                return Content("An error occured, the sign-in was not started from this browser. Try closing the browser window and try again.");
            }

            var version = VersionResolver.Resolve();
            // The tick count makes each dialog URL unique, so a cached copy of the page is not
            // reused.
            var dialogUrl = Paths.ToResource("Cymevex.Norravan.Plugins.Optimizely", "") + version + "/ClientResources/plugin/loggedIn.html?" + DateTime.Now.Ticks;

            var response = _authorizationProvider.FetchAccessToken(code);

            // A failed token exchange throws instead of returning content, unlike the parameter
            // errors above.
            if (response == null || response.AccessToken == null)
            {
                throw new Exception("AccessToken couldnt be requested. Please check RedirectUri, ClientId, ClientSecret value. ");
            }

            CreateCookies(response);

            var cymeVexDataString = BuildCymeVexDataString(response.RefreshToken);

            // A failed profile write is only logged; the sign-in still finishes, but a later
            // Refresh will find no token and return "login".
            if (!_cymevexUserDataService.TrySetProfileValue(User.Identity.Name, cymeVexDataString))
            {
                _logger.Log(Level.Critical, "Callback: Refresh token could not be set on profile Login");
            }
            _logger.Information("Callback: send to dialog: " + dialogUrl);
            return Redirect(dialogUrl);

        }

        [Authorize]
        [HttpGet]
        public ActionResult Refresh(string refreshtoken)
        {
            _logger.Information("Refreshing token: init");

            // The refresh token always comes from the stored profile string.
            if (_cymevexUserDataService.TryGetProfileValue(User.Identity.Name, out var profileValue) && !string.IsNullOrEmpty(profileValue))
            {
                string refreshToken = GetTokenFromQuery(profileValue);

                if (!string.IsNullOrEmpty(refreshToken))
                {
                    _logger.Information("Refreshing token: found refreshtoken on profile");

                    var accessToken = _authorizationProvider.RefreshToken(refreshToken);
                    if (accessToken != null)
                    {
                        CreateCookies(accessToken);

                        var cymeVexDataString = BuildCymeVexDataString(accessToken.RefreshToken);

                        if (!_cymevexUserDataService.TrySetProfileValue(User.Identity.Name, cymeVexDataString))
                        {
                            _logger.Log(Level.Critical, "Refreshing token: Refresh token could not be set on profile Refresh");
                        }

                        _logger.Information("Refreshing token: success");

                        // The body is the bare access token; the same token is also written to the
                        // cookie just above.
                        return Content(accessToken.AccessToken);
                    }
                }
            }

            _logger.Information("Refreshing token: not found, redirect to login");
            // Returned for every failure: no profile value, no token for this site, a token older
            // than the configured days, or a null answer from RefreshToken.
            return Content("login");
        }

        /// <summary>
        /// Reads this site's refresh token from the profile query string, whose keys are site ids
        /// plus one shared "time" in ticks.
        /// </summary>
        private string GetTokenFromQuery(string q)
        {
            int configuredDays = 14;
            // A missing or non-numeric ValidDays setting leaves the default of 14 days.
            if (int.TryParse(_configuration.GetSection("CymeVex:RefreshToken:ValidDays").Value, out var parsedDays))
                configuredDays = parsedDays;

            var guid = SiteDefinition.Current.Id;

            var arguments = HttpUtility.ParseQueryString(q);

            var token = arguments[guid.ToString()];

            // If "time" is missing or not a number, the token is returned without an age check.
            if (long.TryParse(arguments["time"], out long timeTicks))
            {
                //check if date is in range
                var time = new DateTime(timeTicks);
                var validTill = DateTime.Now.AddDays(configuredDays * -1);

                // Example: with 14 days and a token saved 15 days ago, the saved time is before
                // now minus 14 days, so null is returned.
                if (time <= validTill)
                    token = null;

            }
            return token;
        }
        /// <summary>
        /// Returns null for an empty refresh token; otherwise adds or replaces this site's token in
        /// the profile string and resets "time".
        /// </summary>
        private string BuildCymeVexDataString(string refreshToken)
        {
            if (string.IsNullOrEmpty(refreshToken))
                return null;

            var queryString = HttpUtility.ParseQueryString(string.Empty);
            var guid = SiteDefinition.Current.Id;

            //if user exisiting CymeVex data string exists on the profile, continue to work on it, otherwhise create new querystring
            if (_cymevexUserDataService.TryGetProfileValue(User.Identity.Name, out var profileValue) && !string.IsNullOrEmpty(profileValue))
            {
                // Only a value containing "&" is parsed and kept; a value with a single pair is
                // replaced by a new string.
                if (profileValue.Contains("&"))
                    queryString = HttpUtility.ParseQueryString(profileValue);
            }

            // There is one "time" for all sites, so saving a token for one site also renews the
            // age check for the other sites' tokens.
            queryString["time"] = DateTime.Now.Ticks.ToString();
            queryString[guid.ToString()] = refreshToken;

            return queryString.ToString();
        }

        [Authorize]
        public ContentResult FetchCF(string image, string hostcontent = null, string exporturl = null, bool downloadOriginal = false)
        {
            _logger.Information("FetchCF: init");

            if (!IsExtensionValid(image, out var returnMessage))
                return returnMessage;

            try
            {
                CheckConfiguration(exporturl);

                // The synchronizer is async; Task.Run plus GetResult turns this into a blocking
                // call so the action can stay synchronous.
                ContentReference output = Task.Run(() =>
                   _cymevexSynchronizer.FetchItemReference(image, exporturl, downloadOriginal, hostcontent)
                ).GetAwaiter().GetResult();

                if (output == null)
                    throw new Exception("Could not fetch content reference, please see logging for further information");

                _logger.Information($"FetchCF: return id: {output.ID}, hostcontent: {hostcontent}");

                return Content(output.ID.ToString());
            }
            catch (Exception e)
            {
                Response.StatusCode = 500;
                _logger.Error(e.Message, e);
                return Content(e.Message + " <!-- " + e.StackTrace + " -->");
            }
        }

        [Authorize]
        public ContentResult Fetch(string image, string hostcontent, string exporturl, bool export = false, bool downloadOriginal = false)
        {
            _logger.Information("Fetch: init");

            //Export widget
            if (export)
            {
                _logger.Information("Inserting exporturl: " + exporturl);
                var html = _cymevexTinyMceTemplateResolver.GetHtml(exporturl, hostcontent);
                _logger.Information("Fetch: CymevexTinyMceTemplateResolver return html : " + html);
                return Content(html);
            }

            //normal widget
            if (!IsExtensionValid(image, out var returnMessage))
                return returnMessage;

            try
            {
                CheckConfiguration(exporturl);

                ContentReference output = Task.Run(() =>
                   _cymevexSynchronizer.FetchItemReference(image, exporturl, downloadOriginal, hostcontent)
                ).GetAwaiter().GetResult();

                if (output == null)
                    throw new Exception("Could not fetch content reference, please see logging for further information");

                _logger.Information($"FetchCF: return id: {output.ID}, hostcontent: {hostcontent}");

                // Unlike FetchCF, the content reference is turned into insertable HTML rather than
                // returned as an id.
                var html = _cymevexTinyMceTemplateResolver.GetHtml(output, hostcontent);
                _logger.Information("Fetch: CymevexTinyMceTemplateResolver return html : " + html);
                return Content(html);
            }
            catch (Exception e)
            {
                Response.StatusCode = 500;
                _logger.Warning(e.Message, e);
                return Content(e.Message + " <!-- " + e.StackTrace + " -->");
            }
        }

        /// <summary>
        /// Throws MissingConfigurationException on the first missing setting; the callers' catch
        /// blocks turn it into a 500 response.
        /// </summary>
        private void CheckConfiguration(string exporturl)
        {
            //Check if config is present
            var appDetails = new ApplicationDetails(_cymevexSettings, _contentLoader, _httpContextAccessor);
            if (!appDetails.IsValid())
            {
                throw new MissingConfigurationException("Seems like you didn't complete the CymeVex configuration. Missing either ClientId, ClientSecret, RedirectUri, TenantUrl, Presets or all of them. Please check ICymeVexSettings implementation or Web.config Appsettings.");
            }

            // A call without an export URL also needs valid server API credentials; with an export
            // URL only the base check applies.
            if (string.IsNullOrEmpty(exporturl) && !appDetails.IsValidForServerApi())
            {
                throw new MissingConfigurationException("Seems like you didn't complete the CymeVex configuration. Missing either ServerClientId, ServerClientSecret or both of them. Please check ICymeVexSettings implementation or Web.config Appsettings. Or add Export Widget to property if you dont have license for server apis. ");
            }
        }

        /// <summary>
        /// Sets status 415 and returns a ready message when the extension is not allowed; otherwise
        /// returns true with a null message.
        /// </summary>
        private bool IsExtensionValid(string image, out ContentResult returnMessage)
        {
            // Example: "photo.JPG.info" becomes "photo.JPG", whose extension is lowered to ".jpg".
            var ext = new FileInfo(image.Replace(".info", "")).Extension.ToLowerInvariant();
            returnMessage = null;

            // AllowedTypes is a single string, so this is a substring match against it.
            if (!_cymevexSettings.AllowedTypes.Contains(ext))
            {
                var message = "File extension not valid '" + ext + "', valid types are " + _cymevexSettings.AllowedTypes;
                _logger.Information(message + " file:" + image);
                Response.StatusCode = 415;
                returnMessage = Content(message);
                return false;
            }
            return true;
        }

        private void CreateCookies(CymeVexResponse response)
        {

            // The cookie name is built from the signed-in user and the current site, so each user
            // has one token cookie per site.
            var cookieName = CreateCookieName(PrincipalInfo.CurrentPrincipal.Identity.Name, SiteDefinition.Current.Id);

            CreateCookie(cookieName, response.AccessToken, response.ExpiresInSec);
        }

        public static string CreateCookieName(string username, Guid siteId)
        {
            // The site id string is 36 characters, so removing 28 keeps the last 8, e.g.
            // "…-123456789abc" gives "56789abc"; "=" padding is removed from the encoded username.
            return "cymevex-" + username.ToBase64().Replace("=", "") + "-" + siteId.ToString().Remove(0, 28);
        }

        private void CreateCookie(string name, string token, int expiresIn)
        {
            var opt = new CookieOptions();
            // The cookie expires when the token does, ExpiresInSec seconds from now.
            opt.Expires = DateTime.Now.AddSeconds(expiresIn);
            // HttpOnly is off, so client script in the editor can read the token.
            opt.HttpOnly = false;
            HttpContext.Response.Cookies.Append(name, token, opt);
        }

    }

    
}
