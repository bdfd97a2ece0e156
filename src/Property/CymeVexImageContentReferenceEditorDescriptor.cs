/*
 * Gives image content-reference properties the CMS image reference editor, then swaps in the
 * asset-library picker and its settings through UsePicker, as the URL descriptor does.
 */
using EPiServer.Cms.Shell.UI.ObjectEditing.Internal;
using EPiServer.Shell.ObjectEditing.EditorDescriptors;

namespace Cymevex.Norravan.Plugins.Optimizely.Property
{
    /// <summary>The asset-library picker for image content references; see CymeVexImageUrlEditorDescriptor.</summary>
    public class CymeVexImageContentReferenceEditorDescriptor : ImageReferenceEditorDescriptor
    {
        public CymeVexImageContentReferenceEditorDescriptor(FileExtensionsResolver fileExtensionsResolver)
            : base(fileExtensionsResolver)
        {
            CymeVexImageUrlEditorDescriptor.UsePicker(this);
        }
    }
}
