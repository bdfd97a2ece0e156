/*
 * Adds to the plugin settings one flag that turns off the commerce editor integration.
 */
namespace Cymevex.Norravan.Plugins.Optimizely.Interfaces
{
    public interface ICymeVexCommerceSettings : ICymeVexSettings
    {
        bool PreventCommerceEditorIntegration { get; }
    }
}
