/*
 * Marks media that came from the tenant with its tenant id, URL and last modified date.
 */
using System;

namespace Cymevex.Norravan.Plugins.Optimizely.Interfaces
{
	public interface ICymeVexMedia {
        string CymeVexId { get; set; }
        string CymeVexUrl { get; set; }
        DateTime CymeVexModifiedDate { get; set; }
    }
}
