/*
 * Runs at CMS startup, after the web initialization module, to attach the library's image pickers
 * to the editing interface. It reads optional commerce settings and general settings from the
 * service locator. Unless the commerce settings opt out, string properties with the commercemedia
 * hint get the URL picker. When general settings exist and any registered config or the settings
 * turn it on for all images, Url and ContentReference properties with the image hint also get
 * library pickers. Every registration uses PlaceLast, which adds it after the other descriptors
 * for the same type and hint.
 */
using System.Linq;
using EPiServer;
using EPiServer.Applications;
using EPiServer.Cms.Shell;
using EPiServer.Cms.Shell.UI.ObjectEditing.Internal;
using EPiServer.Cms.Shell.UI.ObjectEditing.InternalMetadata;
using EPiServer.Cms.TinyMce.Core;
using EPiServer.Core;
using EPiServer.Core.Internal;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using EPiServer.Shell.ObjectEditing;
using EPiServer.Shell.ObjectEditing.EditorDescriptors;
using EPiServer.Web;
using Cymevex.Norravan.Plugins.Optimizely.Interfaces;
using Cymevex.Norravan.Plugins.Optimizely.Property;

namespace Cymevex.Norravan.Plugins.Optimizely
{
    /// <summary>
    /// The dependency makes the EPiServer web initialization module run before Initialize.
    /// </summary>
    [InitializableModule]
    [ModuleDependency(typeof(EPiServer.Web.InitializationModule))]
    public class CymevexInitializableModule : IInitializableModule
    {
        public void Initialize(InitializationEngine context)
        {
            var services = ServiceLocator.Current;

            ICymeVexCommerceSettings cymevexCommerceSettings;
            // TryGetExistingInstance leaves the variable null when nothing is registered. Both
            // checks below rely on that.
            services.TryGetExistingInstance<ICymeVexCommerceSettings>(out cymevexCommerceSettings);

            ICymeVexSettings cymevexSettings;
            services.TryGetExistingInstance<ICymeVexSettings>(out cymevexSettings);

            MetadataHandlerRegistry metadataHandlerRegistry = context.Locate.Advanced.GetInstance<MetadataHandlerRegistry>();

            // Missing commerce settings count as not preventing, so the commercemedia picker is
            // registered by default.
            if (cymevexCommerceSettings == null || (cymevexCommerceSettings != null && !cymevexCommerceSettings.PreventCommerceEditorIntegration))
            {

                // Register the CymeVexImageUrlEditorDescriptor, using the  "commercemedia" UIHint
                metadataHandlerRegistry.RegisterMetadataHandler(typeof(string),
                    new CymeVexImageUrlEditorDescriptor(context.Locate.Advanced.GetInstance<LinkableTypesAssembler>(),
                        context.Locate.Advanced.GetInstance<IContentRepositoryDescriptorRegistry>(),
                        context.Locate.Advanced.GetInstance<ListLengthSettingsProvider>(),
                        context.Locate.Advanced.GetInstance<FileExtensionsResolver>(),
                        context.Locate.Advanced.GetInstance<IApplicationResolver>(),
                        context.Locate.Advanced.GetInstance<ServiceAccessor<SystemDefinition>>()),
                    "commercemedia", EditorDescriptorBehavior.PlaceLast);
            }


            if (cymevexSettings != null)
            {
                // Enabled when any ICymeVexConfig has EnableOnAllImages set to true, or the
                // general settings do. A config whose Settings is null counts as false.
                if (services.GetAllInstances<ICymeVexConfig>().Any(s => s.Settings?.EnableOnAllImages == true) || cymevexSettings.EnableOnAllImages)
                {
                    // Register the CymeVexImageUrlEditorDescriptor
                    metadataHandlerRegistry.RegisterMetadataHandler(typeof(Url),
                        CreateCymeVexImageUrlEditorDescriptor(),
                        "image", EditorDescriptorBehavior.PlaceLast);

                    // Register the CymeVexImageContentReferenceEditorDescriptor
                    metadataHandlerRegistry.RegisterMetadataHandler(typeof(ContentReference),
                        new CymeVexImageContentReferenceEditorDescriptor(context.Locate.Advanced.GetInstance<EPiServer.Cms.Shell.UI.ObjectEditing.Internal.FileExtensionsResolver>()),
                        "image", EditorDescriptorBehavior.PlaceLast);
                }

            }
        }

        /// <summary>
        /// Builds the same descriptor as the commercemedia registration, but resolves its
        /// dependencies through ServiceLocator.Current instead of the initialization context.
        /// </summary>
        private static CymeVexImageUrlEditorDescriptor CreateCymeVexImageUrlEditorDescriptor()
        {
            return new CymeVexImageUrlEditorDescriptor(
                ServiceLocator.Current.GetInstance<LinkableTypesAssembler>(),
                ServiceLocator.Current.GetInstance<IContentRepositoryDescriptorRegistry>(),
                ServiceLocator.Current.GetInstance<ListLengthSettingsProvider>(),
                ServiceLocator.Current.GetInstance<FileExtensionsResolver>(),
                ServiceLocator.Current.GetInstance<IApplicationResolver>(),
                ServiceLocator.Current.GetInstance<ServiceAccessor<SystemDefinition>>());
        }


        /// <summary>
        /// Nothing registered in Initialize is removed on shutdown.
        /// </summary>
        public void Uninitialize(InitializationEngine context)
        {

        }
    }
}
