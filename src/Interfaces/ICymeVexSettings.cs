/*
 * Configuration read by the controllers and synchronizers: the folder for imported assets, allowed
 * file types, archives to synchronize, OAuth and server API credentials, the tenant, preset and
 * redirect URLs, and switches for editor features. The server access token and its expiry are the
 * only members with setters.
 */
using EPiServer.Core;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Cymevex.Norravan.Plugins.Optimizely.Interfaces
{
	public interface ICymeVexSettings
    {
        ContentReference RootFolderId { get; }

        /// <summary>
        /// Held as one string; the controller tests extensions against it with a substring match.
        /// </summary>
        string AllowedTypes { get; }

        IEnumerable<string> ArchiveUrlsToSynchronize { get; }

        string ClientId { get; }
        string ClientSecret { get; }

        string ServerClientId { get; }
        string ServerClientSecret { get; }
        string ServerAccessToken { get; set; }
        DateTime ServerAccessTokenExpireTime { get; set; }

        bool UseOauth { get; }

        string CymeVexTenantUrl { get; }

        NameValueCollection MetadataConfiguration { get; }
        int PreferredDownloadWidth { get; }
        string PresetUrl { get; }
        string RedirectUri { get; }
        bool DisableEpiserverDefaultMediaSelector { get; }
        bool EnableOnAllImages { get; }
        bool ExportWidgetEnableOnAllImages { get; }
        bool ImportOriginalSelection { get; }
        bool DisableAssetPane { get; }
    }
}
