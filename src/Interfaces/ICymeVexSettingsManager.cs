/*
 * Finds settings per site, either as a lookup of configs keyed by site id, or for a given site id,
 * or with no id given.
 */
using System;
using System.Linq;

namespace Cymevex.Norravan.Plugins.Optimizely.Interfaces
{
	public interface ICymeVexSettingsManager
    {
	    ILookup<Guid, ICymeVexConfig> CymeVexConfigs { get; set; }

        ICymeVexConfig GetConfigBySite(Guid guid);
        ICymeVexSettings GetConfigBySite();
    }
}
