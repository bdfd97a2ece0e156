/*
 * The OAuth client details of the current settings: the tenant, the user-facing client pair and
 * its redirect URI, and the server client pair. A redirect URI given as a path is made absolute
 * against the current request, so the tenant can send the user back to this site.
 */
using System;
using Cymevex.Norravan.Plugins.Optimizely.Interfaces;
using EPiServer;
using Microsoft.AspNetCore.Http;

namespace Cymevex.Norravan.Plugins.Optimizely.Models
{
    public class ApplicationDetails
    {
        public ApplicationDetails(ICymeVexSettings cymeVexSettings, IContentLoader contentLoader, IHttpContextAccessor httpContextAccessor)
        {
            TenantUrl = cymeVexSettings.CymeVexTenantUrl;
            ClientId = cymeVexSettings.ClientId;
            ClientSecret = cymeVexSettings.ClientSecret;
            ServerClientId = cymeVexSettings.ServerClientId;
            ServerClientSecret = cymeVexSettings.ServerClientSecret;
            PresetUrl = cymeVexSettings.PresetUrl;
            RedirectUri = cymeVexSettings.RedirectUri;

            var request = httpContextAccessor?.HttpContext?.Request;
            if (request != null && RedirectUri != null && RedirectUri.StartsWith("/"))
                RedirectUri = new Uri(new Uri($"{request.Scheme}://{request.Host}"), RedirectUri).ToString();
        }

        public string TenantUrl { get; }
        public string ClientId { get; }
        public string ClientSecret { get; }
        public string RedirectUri { get; }
        public string PresetUrl { get; }
        public string ServerClientId { get; }
        public string ServerClientSecret { get; }

        /// <summary>ClientId, ClientSecret, RedirectUri, TenantUrl and the preset are all set.</summary>
        public bool IsValid() =>
            !string.IsNullOrEmpty(ClientId) && !string.IsNullOrEmpty(ClientSecret) && !string.IsNullOrEmpty(RedirectUri) &&
            !string.IsNullOrEmpty(TenantUrl) && !string.IsNullOrEmpty(PresetUrl);

        /// <summary>ServerClientId and ServerClientSecret are both set.</summary>
        public bool IsValidForServerApi() => !string.IsNullOrEmpty(ServerClientId) && !string.IsNullOrEmpty(ServerClientSecret);
    }
}
