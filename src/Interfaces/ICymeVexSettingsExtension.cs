using EPiServer.ServiceLocation;

namespace Cymevex.Norravan.Plugins.Optimizely.Interfaces
{
    public static class ICymeVexSettingsExtension
    {
        /// <summary>The current site's settings when a config serves it, else the settings given.</summary>
        public static ICymeVexSettings GetCurrentInstance(this ICymeVexSettings cymeVexSettings) =>
            ServiceLocator.Current.GetInstance<ICymeVexSettingsManager>().GetConfigBySite() ?? cymeVexSettings;
    }
}
