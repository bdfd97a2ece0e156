/*
 * Registers a shell module whose view model gives the client-side asset pane its per-user
 * settings: a cookie name tied to the signed-in user and current site, the export and pane
 * switches, the tenant URL, the import-original flag and a versioned resource path.
 * CreateViewModel builds a new view model on each call, and that view model reads all of its
 * values once, in its constructor.
 */
using EPiServer.Framework.Web.Resources;
using EPiServer.Shell;
using EPiServer.Shell.Modules;

using Microsoft.Extensions.Logging;

using Cymevex.Norravan.Plugins.Optimizely.Controllers;
using Cymevex.Norravan.Plugins.Optimizely.Interfaces;

namespace Cymevex.Norravan.Plugins.Optimizely
{
    public class AssetPaneShellModule : ShellModule
    {
        public AssetPaneShellModule(ILogger<ShellModule> logger)
            : base(logger)
        {

	}

        public override ModuleViewModel CreateViewModel(ModuleTable moduleTable, IClientResourceService clientResourceService)
        {
            return new ImageDownloadModuleViewModel(this, clientResourceService);
        }
    }

    public class ImageDownloadModuleViewModel : ModuleViewModel
    {
        public ImageDownloadModuleViewModel(ShellModule shellModule, IClientResourceService clientResourceService)
            : base(shellModule, clientResourceService)
        {
            // The shell builds this view model with new in CreateViewModel, so its services come
            // from the service locator instead of constructor injection.
            var defaultSettings = EPiServer.ServiceLocation.ServiceLocator.Current.GetInstance<ICymeVexSettings>();
            var cymevexSettings = ICymeVexSettingsExtension.GetCurrentInstance(defaultSettings);
            this.pluginversion = VersionResolver.Resolve();
            // The cookie name depends on both the current user's name and the current site's id.
            this.plugincookiename = AuthenticationController.CreateCookieName(
                EPiServer.Security.PrincipalInfo.CurrentPrincipal.Identity.Name,
                EPiServer.Web.SiteDefinition.Current.Id
            );
            this.pluginenableexport = cymevexSettings.ExportWidgetEnableOnAllImages;
            this.plugindisableassetpane = cymevexSettings.DisableAssetPane;
            this.plugintenanturl = cymevexSettings.CymeVexTenantUrl;
            this.importOriginalSelection = cymevexSettings.ImportOriginalSelection;
            this.pluginmodulepath = Paths.ToResource(typeof(ImageDownloadModuleViewModel), string.Empty);
            // The versioned path is the module's resource root followed by the version and a
            // slash. For example, root R and version V give "RV/", so each version resolves to its
            // own resource folder.
            this.pluginpath = this.pluginmodulepath + this.pluginversion + "/";
        }

        public string plugincookiename { get; set; }

        public bool importOriginalSelection { get; set; }
        public string plugintenanturl { get; set; }
        public bool pluginenableexport { get; set; }

        public string pluginversion { get; set; }
        public bool plugindisableassetpane { get; set; }

        public string pluginpath { get; set; }

        public string pluginmodulepath { get; set; }
    }
}
