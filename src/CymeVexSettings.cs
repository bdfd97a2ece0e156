/*
 * Exposes the plug-in's connection and behaviour settings, and each property reads the shared
 * configuration under the CymeVex section on every access, so a changed value shows up without a
 * new instance. Missing or unparsable values fall back to a default set in each property, except
 * the root folder id, which throws. The metadata map and the server token fields are plain
 * in-memory state set on the instance, not read from configuration.
 */
using System.Collections.Specialized;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Cymevex.Norravan.Plugins.Optimizely.Interfaces;

namespace Cymevex.Norravan.Plugins.Optimizely
{
    [ServiceConfiguration(typeof(ICymeVexSettings), Lifecycle = ServiceInstanceScope.Transient)]
    public class CymeVexSettings : ICymeVexSettings
    {
        /// <summary>
        /// Resolved once per instance through the service locator while the object is constructed,
        /// rather than injected.
        /// </summary>
        private IConfiguration _configuration = ServiceLocator.Current.GetInstance<IConfiguration>();

        public CymeVexSettings()
        {
            // Default map from metadata field keys to the names they are stored under; the
            // property has a setter, so callers can replace the whole map.
            MetadataConfiguration = new NameValueCollection
            {
                {"5", "Name"},
                {"25", "Keywords"},
                {"80", "Photographers"},
                {"116", "Copyright"},
                {"120", "Description"}
            };
        }

        /// <summary>
        /// Returned as one comma-separated string; the synchronizer checks an extension with string
        /// Contains against this whole value rather than splitting it.
        /// </summary>
        public virtual string AllowedTypes => _configuration["CymeVex:AllowedTypes"] ?? ".jpg,.jpeg,.jpe,.gif,.bmp,.png";
        public virtual string ClientId => _configuration["CymeVex:ClientId"];
        public virtual string ClientSecret => _configuration["CymeVex:ClientSecret"];
        public virtual string ServerClientId => _configuration["CymeVex:ServerApi:ClientId"];
        public virtual string ServerClientSecret => _configuration["CymeVex:ServerApi:ClientSecret"];
        /// <summary>
        /// Not backed by configuration; with the transient registration each resolved instance
        /// starts with a null token and a DateTime.MinValue expiry.
        /// </summary>
        public string ServerAccessToken{ get; set; }
        public DateTime ServerAccessTokenExpireTime { get; set; }

        public virtual string CymeVexTenantUrl => _configuration["CymeVex:TenantUrl"];

        public virtual IEnumerable<string> ArchiveUrlsToSynchronize
        {
            get
            {
                // Split on commas with no trimming, so spaces around entries stay in the URLs; an
                // unset or blank value yields an empty sequence.
                string urlstring = _configuration["CymeVex:ArchiveUrlsToSynchronize"];
                if (!string.IsNullOrWhiteSpace(urlstring))
                    return urlstring.Split(',');

                return Enumerable.Empty<string>();
            }
        }

        public virtual NameValueCollection MetadataConfiguration { get; set; }

        public virtual int PreferredDownloadWidth
        {
            get
            {
                int result;
                // A missing or non-numeric value gives 0.
                if (!int.TryParse(_configuration["CymeVex:PreferredDownloadWidth"], out result))
                    result = 0;

                return result;
            }
        }
        public virtual string PresetUrl => _configuration["CymeVex:PresetUrl"];
        public virtual string RedirectUri => _configuration["CymeVex:RedirectUri"];
        /// <summary>
        /// Only the presence of both server API keys matters; if either key is missing (null),
        /// OAuth is off.
        /// </summary>
        public virtual bool UseOauth => ServerClientId != null && ServerClientSecret != null;

        public virtual ContentReference RootFolderId
        {
            get
            {
                int result;
                // The parse only checks that the value is an integer; the reference is then built
                // from the raw string, and a missing or non-numeric id throws instead of falling
                // back.
                if (!int.TryParse(_configuration["CymeVex:RootFolderId"], out result))
                {
                    throw new Exception("CymeVex configuration not complete, CymeVex:RootFolderId in appsettings web.config not set to a valid folder id");
                }
                return new ContentReference(_configuration["CymeVex:RootFolderId"]);
            }
        }

        public virtual bool DisableEpiserverDefaultMediaSelector
        {
            get
            {
                bool result;
                // bool.TryParse accepts only true or false in any letter case; anything else,
                // including a missing key, gives the default set in each getter: false here and
                // for DisableAssetPane, true for the two image flags and for
                // ImportOriginalSelection.
                if (!bool.TryParse(_configuration["CymeVex:DisableEpiserverDefaultMediaSelector"], out result))
                    result = false;

                return result;
            }
        }

        public virtual bool EnableOnAllImages
        {
            get
            {
                bool result;
                if (!bool.TryParse(_configuration["CymeVex:EnableOnAllImages"], out result))
                    result = true;

                return result;
            }
        }

        public virtual bool ExportWidgetEnableOnAllImages
        {
            get
            {
                bool result;
                if (!bool.TryParse(_configuration["CymeVex:ExportWidgetEnableOnAllImages"], out result))
                    result = true; // Default to true for backwards compatibility

                return result;
            }
        }

        public virtual bool DisableAssetPane
        {
            get
            {
                bool result;
                if (!bool.TryParse(_configuration["CymeVex:DisableAssetPane"], out result))
                    result = false;

                return result;
            }
        }

        public virtual bool ImportOriginalSelection
        {
            get
            {
                bool result;
                if (!bool.TryParse(_configuration["CymeVex:ImportOriginalSelection"], out result))
                    result = true; // Default to true for backwards compatibility

                return result;
            }
        }
    }
}
