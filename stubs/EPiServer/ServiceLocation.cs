/*
 * Stand-in for the CMS (Optimizely/EPiServer CMS 12), which no package registry serves here: the
 * service location part. ServiceLocator.Current resolves from ASP.NET Core's container, through
 * the current request's services when there is a request. AddCms does what the CMS does at
 * start-up: it registers the CMS's own services and every [ServiceConfiguration] class of the
 * loaded assemblies, and runs the [InitializableModule] classes once the host starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EPiServer.Applications;
using EPiServer.Cms.Shell;
using EPiServer.Cms.Shell.UI.ObjectEditing.Internal;
using EPiServer.Cms.Shell.UI.ObjectEditing.InternalMetadata;
using EPiServer.Cms.TinyMce.Core;
using EPiServer.Core;
using EPiServer.Core.Internal;
using EPiServer.Data.Dynamic;
using EPiServer.DataAbstraction;
using EPiServer.Framework;
using EPiServer.Framework.Blobs;
using EPiServer.Framework.DataAnnotations;
using EPiServer.Framework.Initialization;
using EPiServer.Framework.Web.Resources;
using EPiServer.Shell.Modules;
using EPiServer.Shell.ObjectEditing;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace EPiServer.ServiceLocation
{
    public enum ServiceInstanceScope { Transient, Scoped, Singleton }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ServiceConfigurationAttribute : Attribute
    {
        public ServiceConfigurationAttribute() { }
        public ServiceConfigurationAttribute(Type serviceType) { ServiceType = serviceType; }
        public Type ServiceType { get; set; }
        public ServiceInstanceScope Lifecycle { get; set; } = ServiceInstanceScope.Transient;
    }

    public delegate T ServiceAccessor<out T>();

    public interface IServiceLocator
    {
        T GetInstance<T>();
        IEnumerable<T> GetAllInstances<T>();
        bool TryGetExistingInstance<T>(out T instance);
    }

    public class ServiceLocationHelper
    {
        public IServiceLocator Advanced => ServiceLocator.Current;
    }

    public class ServiceLocator : IServiceLocator
    {
        private readonly IServiceProvider _root;

        private ServiceLocator(IServiceProvider root) { _root = root; }

        public static IServiceLocator Current { get; private set; }

        internal static void SetProvider(IServiceProvider root) => Current = new ServiceLocator(root);

        private IServiceProvider Provider =>
            _root.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices ?? _root;

        public T GetInstance<T>() => Provider.GetRequiredService<T>();

        public IEnumerable<T> GetAllInstances<T>() => Provider.GetServices<T>();

        public bool TryGetExistingInstance<T>(out T instance)
        {
            instance = Provider.GetService<T>();
            return instance != null;
        }
    }

    public static class CmsServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the CMS's services and the [ServiceConfiguration] classes, media types and
        /// [InitializableModule] classes of the loaded assemblies and of those the caller references.
        /// </summary>
        public static IServiceCollection AddCms(this IServiceCollection services)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies().ToList();
            foreach (var name in Assembly.GetCallingAssembly().GetReferencedAssemblies())
                if (assemblies.All(a => a.GetName().Name != name.Name)) assemblies.Add(Assembly.Load(name));
            var types = assemblies.Where(a => !a.IsDynamic && !a.GetName().Name.StartsWith("System") && !a.GetName().Name.StartsWith("Microsoft"))
                .SelectMany(LoadableTypes).Where(t => t.IsClass && !t.IsAbstract).ToList();

            foreach (var type in types)
                foreach (var config in type.GetCustomAttributes<ServiceConfigurationAttribute>(false))
                {
                    var lifetime = config.Lifecycle switch
                    {
                        ServiceInstanceScope.Singleton => ServiceLifetime.Singleton,
                        ServiceInstanceScope.Scoped => ServiceLifetime.Scoped,
                        _ => ServiceLifetime.Transient
                    };
                    services.Add(new ServiceDescriptor(config.ServiceType ?? type, type, lifetime));
                }

            var contentTypes = new ContentTypeRepository();
            var mediaResolver = new ContentMediaResolver();
            foreach (var type in types)
            {
                var descriptor = type.GetCustomAttribute<MediaDescriptorAttribute>();
                if (descriptor != null) mediaResolver.Register(type, descriptor.Extensions);
            }
            var modules = types.Where(t => typeof(IInitializableModule).IsAssignableFrom(t) && t.IsDefined(typeof(InitializableModuleAttribute))).ToList();
            modules.Add(typeof(InitializationModule));

            services.AddHttpContextAccessor();
            services.AddSingleton<IContentTypeRepository>(contentTypes);
            services.AddSingleton(mediaResolver);
            services.AddSingleton<IContentRepository>(new ContentRepository(contentTypes));
            services.AddSingleton<IContentLoader>(sp => sp.GetRequiredService<IContentRepository>());
            services.AddSingleton<ContentAssetHelper>();
            services.AddSingleton<IdentityMappingService>();
            services.AddSingleton<IBlobFactory, MemoryBlobFactory>();
            services.AddSingleton<DynamicDataStoreFactory>();
            services.AddSingleton<MetadataHandlerRegistry>();
            services.AddSingleton<UrlResolver>();
            services.AddSingleton<TemplateResolver>();
            services.AddSingleton<IUrlSegmentCreator, UrlSegmentCreator>();
            services.AddSingleton<IClientResourceService, ClientResourceService>();
            services.AddTransient(sp => sp.GetRequiredService<IConfiguration>().GetSection("Cms:UIOptions").Get<UIOptions>() ?? new UIOptions());
            services.AddTransient(sp => SiteDefinition.Current);
            services.AddTransient(sp => sp.GetRequiredService<IOptions<ProtectedModuleOptions>>().Value);
            services.AddTransient(sp => sp.GetRequiredService<IOptions<TinyMceConfiguration>>().Value);
            services.AddSingleton<LinkableTypesAssembler>();
            services.AddSingleton<IContentRepositoryDescriptorRegistry, ContentRepositoryDescriptorRegistry>();
            services.AddSingleton<ListLengthSettingsProvider>();
            services.AddSingleton<FileExtensionsResolver>();
            services.AddSingleton<IApplicationResolver, ApplicationResolver>();
            services.AddSingleton<SystemDefinition>();
            services.AddSingleton<ServiceAccessor<SystemDefinition>>(sp => () => sp.GetRequiredService<SystemDefinition>());
            services.AddSingleton<IStartupFilter>(new InitializationStartupFilter(modules));
            return services;
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        /// <summary>Runs the initialization modules before the first request is served.</summary>
        private class InitializationStartupFilter : IStartupFilter
        {
            private readonly List<Type> _modules;

            public InitializationStartupFilter(List<Type> modules) { _modules = modules; }

            public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
            {
                ServiceLocator.SetProvider(app.ApplicationServices);
                // The filter only initializes the modules, and nothing here calls their
                // Uninitialize when the host stops. The CMS uninitializes its modules at shutdown.
                new InitializationEngine().Initialize(_modules);
                next(app);
            };
        }
    }
}
