/*
 * Three-state switch for the widget: Default, Enabled or Disabled, stored as 0, 1 and 2.
 */
using EPiServer.Data.Dynamic;
using EPiServer.PlugIn;
using EPiServer.ServiceLocation;

namespace Cymevex.Norravan.Plugins.Optimizely.Property
{
    public enum WidgetStatus
    {
        Default = 0,
        Enabled = 1,
        Disabled = 2
    }
}
