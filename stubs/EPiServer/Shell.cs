/*
 * Stand-in for the CMS (Optimizely/EPiServer CMS 12): the editing shell (modules, resource paths,
 * TinyMCE settings, editor descriptors), scheduled jobs and the initialization engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EPiServer.Core;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Framework.Web.Resources;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Modules;
using Microsoft.Extensions.Logging;

namespace EPiServer.Framework
{
    [AttributeUsage(AttributeTargets.Class)]
    public class InitializableModuleAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ModuleDependencyAttribute : Attribute
    {
        public ModuleDependencyAttribute(params Type[] dependencies) { Dependencies = dependencies; }
        public Type[] Dependencies { get; }
    }

    public class SystemDefinition { }
}

namespace EPiServer.Framework.Initialization
{
    public interface IInitializableModule
    {
        void Initialize(InitializationEngine context);
        void Uninitialize(InitializationEngine context);
    }

    public class InitializationEngine
    {
        public ServiceLocationHelper Locate { get; } = new ServiceLocationHelper();

        /// <summary>Initializes each module once, after the modules it depends on.</summary>
        internal void Initialize(IEnumerable<Type> modules)
        {
            var done = new HashSet<Type>();
            void Run(Type module)
            {
                if (!done.Add(module)) return;
                foreach (var dependency in module.GetCustomAttributes<ModuleDependencyAttribute>().SelectMany(d => d.Dependencies))
                    Run(dependency);
                ((IInitializableModule)Activator.CreateInstance(module)).Initialize(this);
            }
            foreach (var module in modules) Run(module);
        }
    }
}

namespace EPiServer.Framework.Web.Resources
{
    public interface IClientResourceService { }

    internal class ClientResourceService : IClientResourceService { }
}

namespace EPiServer.Shell
{
    public static class Paths
    {
        /// <summary>The module's resource root under ProtectedModuleOptions.RootPath, followed by the path.</summary>
        public static string ToResource(string moduleName, string moduleRelativeResourcePath)
        {
            var rootPath = ServiceLocator.Current.GetInstance<ProtectedModuleOptions>().RootPath.Trim('~', '/');
            return "/" + (rootPath.Length > 0 ? rootPath + "/" : "") + moduleName + "/" + moduleRelativeResourcePath;
        }

        public static string ToResource(Type typeInModule, string moduleRelativeResourcePath) =>
            ToResource(typeInModule.Assembly.GetName().Name, moduleRelativeResourcePath);
    }
}

namespace EPiServer.Shell.Modules
{
    public class ModuleDetails
    {
        public string Name { get; set; }
        public string ResourcePath { get; set; }
    }

    public class ProtectedModuleOptions
    {
        public string RootPath { get; set; } = "~/EPiServer/";
        public IList<ModuleDetails> Items { get; } = new List<ModuleDetails>();
    }

    public class ModuleTable { }

    public class ShellModule
    {
        public ShellModule(ILogger<ShellModule> logger) { Logger = logger; }

        protected ILogger<ShellModule> Logger { get; }

        public virtual ModuleViewModel CreateViewModel(ModuleTable moduleTable, IClientResourceService clientResourceService) =>
            new ModuleViewModel(this, clientResourceService);
    }

    public class ModuleViewModel
    {
        /// <summary>
        /// Both arguments are ignored, so the view model carries nothing from the module. The CMS's
        /// view model is filled from the module and its client resources.
        /// </summary>
        public ModuleViewModel(ShellModule shellModule, IClientResourceService clientResourceService) { }
    }
}

namespace EPiServer.Cms.TinyMce.Core
{
    using EPiServer.Cms.TinyMce;

    public class TinyMceConfiguration
    {
        private readonly TinyMceSettings _default = new TinyMceSettings
        {
            ["menubar"] = false,
            ["plugins"] = "lists link image code",
            ["toolbar"] = "undo redo | bold italic | bullist numlist | link image | code",
            ["height"] = 300
        };

        public TinyMceSettings Default() => _default;
    }
}

namespace EPiServer.Cms.TinyMce
{
    /// <summary>TinyMCE init settings; ForEditor gives one editor's copy after the plug-ins' callbacks ran.</summary>
    public class TinyMceSettings : Dictionary<string, object>
    {
        private readonly List<Action<TinyMceSettings, IContent, string>> _editorCallbacks = new List<Action<TinyMceSettings, IContent, string>>();

        public TinyMceSettings AddSetting(string key, object value)
        {
            this[key] = value;
            return this;
        }

        public TinyMceSettings AddExternalPlugin(string pluginName, string scriptUrl, Action<TinyMceSettings, IContent, string> customSettings = null)
        {
            if (!TryGetValue("external_plugins", out var plugins)) this["external_plugins"] = plugins = new Dictionary<string, string>();
            ((Dictionary<string, string>)plugins)[pluginName] = scriptUrl;
            if (customSettings != null) _editorCallbacks.Add(customSettings);
            return this;
        }

        public TinyMceSettings ForEditor(IContent content, string propertyName)
        {
            var settings = new TinyMceSettings();
            foreach (var pair in this) settings[pair.Key] = pair.Value;
            foreach (var callback in _editorCallbacks) callback(settings, content, propertyName);
            return settings;
        }
    }
}

namespace EPiServer.Shell.ObjectEditing
{
    using EPiServer.Shell.ObjectEditing.EditorDescriptors;

    /// <summary>Editor descriptors by value type and UI hint, in the order they apply.</summary>
    public class MetadataHandlerRegistry
    {
        private readonly List<(Type Type, string UiHint, object Handler)> _handlers = new List<(Type, string, object)>();

        public void RegisterMetadataHandler(Type type, object metadataHandler, string uiHint, EditorDescriptorBehavior behavior)
        {
            lock (_handlers)
                _handlers.Insert(behavior == EditorDescriptorBehavior.PlaceLast ? _handlers.Count : 0, (type, uiHint, metadataHandler));
        }

        public IEnumerable<object> GetMetadataHandlers(Type type, string uiHint)
        {
            lock (_handlers) return _handlers.Where(h => h.Type == type && h.UiHint == uiHint).Select(h => h.Handler).ToList();
        }
    }
}

namespace EPiServer.Shell.ObjectEditing.EditorDescriptors
{
    using EPiServer.Applications;
    using EPiServer.Cms.Shell;
    using EPiServer.Cms.Shell.UI.ObjectEditing.Internal;
    using EPiServer.Cms.Shell.UI.ObjectEditing.InternalMetadata;
    using EPiServer.Core.Internal;

    public enum EditorDescriptorBehavior { PlaceFirst, PlaceLast }

    /// <summary>Tells the editing UI which client widget edits a property, and with which settings.</summary>
    public class EditorDescriptor
    {
        public string ClientEditingClass { get; set; }
        public IDictionary<string, object> EditorConfiguration { get; } = new Dictionary<string, object>();
    }

    public class UrlEditorDescriptor : EditorDescriptor
    {
        public UrlEditorDescriptor(LinkableTypesAssembler linkableTypesAssembler, IContentRepositoryDescriptorRegistry contentRepositoryDescriptorRegistry,
            ListLengthSettingsProvider listLengthSettingsProvider, FileExtensionsResolver fileExtensionsResolver,
            IApplicationResolver applicationResolver, ServiceAccessor<SystemDefinition> systemDefinition)
        {
            // Every constructor argument is ignored and EditorConfiguration stays empty, so the
            // widget gets no settings. The CMS's descriptor uses these services when it builds the
            // URL selector's metadata, such as the linkable types and file extensions.
            ClientEditingClass = "epi-cms/widget/UrlSelector";
        }
    }

    public class ImageReferenceEditorDescriptor : EditorDescriptor
    {
        public ImageReferenceEditorDescriptor(FileExtensionsResolver fileExtensionsResolver)
        {
            // The resolver is ignored and EditorConfiguration stays empty, so nothing limits the
            // selector to images. The CMS's descriptor restricts the allowed types and extensions
            // to image files.
            ClientEditingClass = "epi-cms/widget/ContentSelector";
        }
    }
}

namespace EPiServer.Cms.Shell { public interface IContentRepositoryDescriptorRegistry { } internal class ContentRepositoryDescriptorRegistry : IContentRepositoryDescriptorRegistry { } }
namespace EPiServer.Cms.Shell.UI.ObjectEditing.Internal { public class FileExtensionsResolver { } }
namespace EPiServer.Cms.Shell.UI.ObjectEditing.InternalMetadata { public class LinkableTypesAssembler { } }
namespace EPiServer.Core.Internal { public class ListLengthSettingsProvider { } }
namespace EPiServer.Applications { public interface IApplicationResolver { } internal class ApplicationResolver : IApplicationResolver { } }

// Namespaces that the add-on imports without using a type of theirs; a marker each lets the imports resolve.
namespace EPiServer.Integration { public static class NamespaceMarker { } }
namespace EPiServer.Shell.Configuration { public static class NamespaceMarker { } }
namespace EPiServer.Shell.Services.Rest { public static class NamespaceMarker { } }

namespace EPiServer.PlugIn
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ScheduledPlugInAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public string Description { get; set; }
    }
}

namespace EPiServer.Scheduler
{
    public abstract class ScheduledJobBase
    {
        public bool IsStoppable { get; protected set; }

        /// <summary>The last progress message the job reported.</summary>
        public string Status { get; private set; }

        public abstract string Execute();

        public virtual void Stop() { }

        /// <summary>
        /// This only stores the message. The CMS's base class raises its StatusChanged event, which
        /// the scheduler listens to.
        /// </summary>
        protected void OnStatusChanged(string statusMessage) => Status = statusMessage;
    }
}
