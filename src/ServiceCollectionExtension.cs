/*
 * Wires the asset-library plugin into the CMS at startup. It registers the client module, adds a
 * date-time folder resolver, and can add an external TinyMCE plugin to the default editor
 * configuration. The editor part runs as a PostConfigure delegate, so it executes only when
 * TinyMceConfiguration is first resolved. At that point it reads module options and IConfiguration
 * through ServiceLocator.Current rather than from the collection passed in. The plugin is added
 * only when CymeVex:TenantUrl is set, and the tenant URL, module root and assembly version are
 * passed to the client script as editor settings.
 */
using EPiServer.Cms.TinyMce.Core;
using EPiServer.Cms.TinyMce;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Modules;
using EPiServer.Shell.Services.Rest;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Web;
using EPiServer.Logging;
using Cymevex.Norravan.Plugins.Optimizely.Interfaces;

namespace Cymevex.Norravan.Plugins.Optimizely
{
   public static class ServiceCollectionExtension
   {
      public static void AddCymevexPlugin(this IServiceCollection services, bool addToDefaultTinyMCE = true)
      {
         var logger = LogManager.GetLogger();
         services.Configure<ProtectedModuleOptions>(pm =>
         {
            // The name check keeps the module from being listed twice when this method runs more
            // than once.
            if (!pm.Items.Any(i => i.Name.Equals("Cymevex.Norravan.Plugins.Optimizely", StringComparison.OrdinalIgnoreCase)))
            {
          pm.Items.Add(new ModuleDetails
          {
             Name = "Cymevex.Norravan.Plugins.Optimizely",
             ResourcePath = "{rootpath}{modulename}"
          });
            }
         });

         logger.Log(EPiServer.Logging.Level.Information, "Cymevex.Norravan.Plugins.Optimizely was configured with ProtectedModuleOptions");

         services.AddSingleton<IFolderResolver, DateTimeFolderResolver>();

         if (addToDefaultTinyMCE)
         {
            // Calling AddCymevexToTinyMCE on the collection as well would register this same
            // delegate a second time.
            services.PostConfigure<TinyMceConfiguration>(config =>
            {
               config.Default().AddCymevexToTinyMCE(services);
            });
            logger.Log(EPiServer.Logging.Level.Information, "Added Cymevex to TinyMceConfiguration");
         }
      }

      public static IServiceCollection AddCymevexToTinyMCE(this IServiceCollection services)
      {
         services.PostConfigure<TinyMceConfiguration>(config =>
         {
            config.Default().AddCymevexToTinyMCE(services);
         });

         return services;
      }
      public static TinyMceSettings AddCymevexToTinyMCE(this TinyMceSettings tinySettings, IServiceCollection services)
      {
         var serviceProvider = ServiceLocator.Current;
         var logger = LogManager.GetLogger();
         var moduleOptions = serviceProvider.GetInstance<ProtectedModuleOptions>();
         var rootPath = moduleOptions?.RootPath;
         var configuration = serviceProvider.GetInstance<IConfiguration>();

         var moduleName = typeof(CymeVexSettings).Assembly.GetName().Name;
         // Example: a root path of "~/EPiServer" gives "/EPiServer/", then the assembly name, then
         // "/". The script URL then adds the four-part assembly version and the ClientResources
         // path.
         var moduleRoot = NormalizeModulePath(rootPath) + moduleName + "/";

         var version = VersionResolver.Resolve();
         var pluginScriptUrl = moduleRoot + version + "/ClientResources/plugin/plugin-tinymce.js";

         if (configuration != null && !String.IsNullOrEmpty(configuration["CymeVex:TenantUrl"]))
         {

            tinySettings
                 .AddExternalPlugin("cymevex", pluginScriptUrl, (settings, content, propertyName) =>
                 {
                    // Runs for each editor instance, passing the edited property name and the
                    // content link, or an empty string when there is no content.
                    settings["propertyName"] = propertyName;
                    settings["contentReferenceId"] = content?.ContentLink?.ToString() ?? String.Empty;
                 })
                 .AddSetting("pluginBaseUrl", configuration["CymeVex:TenantUrl"] + "/fotoweb/widgets/selection")
                 .AddSetting("pluginPublishUrl", configuration["CymeVex:TenantUrl"] + "/fotoweb/widgets/publish")
                 .AddSetting("version", version)
                 .AddSetting("useIframeProxy", true)
                 .AddSetting("pluginextraquerystring", "")
                 .AddSetting("pluginenableexport", true)
                 .AddSetting("debugLog", false)
                 .AddSetting("plugincookiename", "notset")
                 .AddSetting("plugintenanturl", configuration["CymeVex:TenantUrl"])
                 .AddSetting("pluginmodulepage", moduleRoot );
                 logger.Log(EPiServer.Logging.Level.Information, "Added Cymevex to TinyMceConfiguration, path: " + pluginScriptUrl + " " + configuration["CymeVex:TenantUrl"]);
         } else {
            logger.Log(EPiServer.Logging.Level.Warning, "Cymevex NOT added TinyMceConfiguration, missing config probably: " + configuration["CymeVex:TenantUrl"]);
         }
         return tinySettings;
      }

      /// <summary>
      /// Turns a root path into one that starts and ends with '/': null or blank gives "/",
      /// "modules" gives "/modules/", and "~/modules/" gives "/modules/".
      /// </summary>
      private static string NormalizeModulePath(string rootPath)
      {
         if (string.IsNullOrWhiteSpace(rootPath))
         {
            return "/";
         }

         string normalized = rootPath.Trim().Replace("~/", "/");
         if (!normalized.StartsWith('/'))
         {
            normalized = "/" + normalized;
         }
         if (!normalized.EndsWith('/'))
         {
            normalized += "/";
         }

         return normalized;
      }
   }
}
