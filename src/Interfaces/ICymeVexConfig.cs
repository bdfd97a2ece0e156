/*
 * Pairs one settings instance with the id of the site it belongs to.
 */
using System;

namespace Cymevex.Norravan.Plugins.Optimizely.Interfaces
{
	public interface ICymeVexConfig
    {
	    ICymeVexSettings Settings { get; }
	    Guid SiteId { get; }
    }
}
