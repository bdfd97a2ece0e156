/*
 * Editor descriptors that give URL and image properties the module's asset-library picker widget
 * (ClientResources/widget/CymeVexPicker.js), with the tenant's selection widget and the endpoint
 * that imports the chosen asset.
 */
using EPiServer.Applications;
using EPiServer.Cms.Shell;
using EPiServer.Cms.Shell.UI.ObjectEditing.Internal;
using EPiServer.Cms.Shell.UI.ObjectEditing.InternalMetadata;
using EPiServer.Core.Internal;
using EPiServer.Framework;
using EPiServer.ServiceLocation;
using EPiServer.Shell.ObjectEditing.EditorDescriptors;
using Cymevex.Norravan.Plugins.Optimizely.Interfaces;

namespace Cymevex.Norravan.Plugins.Optimizely.Property
{
    public class CymeVexImageUrlEditorDescriptor : UrlEditorDescriptor
    {
        public CymeVexImageUrlEditorDescriptor(LinkableTypesAssembler linkableTypesAssembler, IContentRepositoryDescriptorRegistry contentRepositoryDescriptorRegistry,
            ListLengthSettingsProvider listLengthSettingsProvider, FileExtensionsResolver fileExtensionsResolver,
            IApplicationResolver applicationResolver, ServiceAccessor<SystemDefinition> systemDefinition)
            : base(linkableTypesAssembler, contentRepositoryDescriptorRegistry, listLengthSettingsProvider, fileExtensionsResolver, applicationResolver, systemDefinition)
        {
            UsePicker(this);
        }

        /// <summary>
        /// Called from each descriptor's constructor, so settings are read once per descriptor;
        /// later settings changes don't reach a descriptor already built.
        /// </summary>
        internal static void UsePicker(EditorDescriptor descriptor)
        {
            // Takes the site's own config when one is served, else the registered settings.
            var settings = ServiceLocator.Current.GetInstance<ICymeVexSettings>().GetCurrentInstance();
            // The Dojo module the editor UI loads for the property, with EditorConfiguration as
            // its constructor options.
            descriptor.ClientEditingClass = "cymevex/widget/CymeVexPicker";
            descriptor.EditorConfiguration["tenantUrl"] = settings.CymeVexTenantUrl;
            // Plain concatenation: a null tenant URL leaves just the path, and one ending in '/'
            // gives a double slash.
            descriptor.EditorConfiguration["selectionUrl"] = settings.CymeVexTenantUrl + "/fotoweb/widgets/selection";
            // Site-relative; it reaches FetchCF only where the host maps the Authentication
            // controller route, as the example site does.
            descriptor.EditorConfiguration["fetchUrl"] = "/Authentication/FetchCF";
        }
    }
}
