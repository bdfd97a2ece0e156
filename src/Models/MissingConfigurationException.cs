using System;

namespace Cymevex.Norravan.Plugins.Optimizely.Models
{
    /// <summary>Thrown when the settings lack what a sign-in or an import needs.</summary>
    public class MissingConfigurationException : Exception
    {
        public MissingConfigurationException(string message) : base(message) { }
    }
}
