/*
 * Chooses which registered configuration applies to a site. All registered configs are grouped by
 * site id once at construction, and the parameterless lookup tries the current site first and
 * otherwise takes the first registered config's settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Cymevex.Norravan.Plugins.Optimizely.Interfaces;

namespace Cymevex.Norravan.Plugins.Optimizely
{
    [ServiceConfiguration(typeof(ICymeVexSettingsManager), Lifecycle = ServiceInstanceScope.Transient)]
    public class CymeVexSettingsManager : ICymeVexSettingsManager
    {
        public ILookup<Guid, ICymeVexConfig> CymeVexConfigs { get; set; }

        public CymeVexSettingsManager()
        {
            IEnumerable<ICymeVexConfig> configs = ServiceLocator.Current.GetAllInstances<ICymeVexConfig>();

            if (configs.Any())
            {
                // Left null when nothing is registered, which makes both lookups return null.
                CymeVexConfigs = configs.ToLookup(x => x.SiteId);
            }
        }

        public ICymeVexConfig GetConfigBySite(Guid siteGuid)
        {
            if (CymeVexConfigs == null)
            {
                return null;
            }
            // An ILookup returns an empty sequence for an unknown key, so a site with no config
            // gives null here.
            IEnumerable<ICymeVexConfig> config = CymeVexConfigs[siteGuid];
            return config?.FirstOrDefault();
        }
        
        public ICymeVexSettings GetConfigBySite()
        {
            Guid siteGuid = SiteDefinition.Current.Id;
            ICymeVexSettings settings = GetConfigBySite(siteGuid)?.Settings;

            // Falls back to the first config of the first site group, so a site without its own
            // config still gets settings as long as any config exists.
            return settings ?? CymeVexConfigs?.FirstOrDefault()?.FirstOrDefault()?.Settings;
        }
    }
}
