/*
 * Picks the folder for an imported asset. If contentid names a folder, that folder is used;
 * otherwise the asset goes into year and month folders under the configured root, each created on
 * demand.
 */
using System;
using System.Linq;
using Cymevex.Norravan.Plugins.Optimizely.Interfaces;
using EPiServer;
using EPiServer.Core;
using EPiServer.ServiceLocation;

namespace Cymevex.Norravan.Plugins.Optimizely
{
    
    public class DateTimeFolderResolver : IFolderResolver
    {
        private readonly ICymeVexSettings _cymevexSettings;
        private readonly IContentRepository _contentRepository;

        public DateTimeFolderResolver(ICymeVexSettings cymevexSettings, IContentRepository contentRepository)
        {
            _cymevexSettings = ICymeVexSettingsExtension.GetCurrentInstance(cymevexSettings);
            _contentRepository = contentRepository;
        }

        /// <summary>
        /// DateTimeFolderResolver: can be used to either add a default folder configuration
        /// or use this implementation as a basis for implementing your own IFolderResolver
        /// </summary>
        public ContentReference GetAssetFolder(AssetInformation assetInformation, CymeVexItemMetadata dataItem, string? contentid = null)
        {
            // *********************************************
            // * Determine folder to save the image in
            // * First of all, take the ContentId passed and
            // * try to see if it matches a folder. If it does
            // * we know the user intends to select a specific folder
            // * of his/her choice. Default thereafter would by default be the /YYYY/MM folders.
            ContentFolder contentFolder;
            if (!string.IsNullOrEmpty(contentid))
            {
                var contentref = new ContentReference(contentid);
                // Loading as ContentFolder fails for pages and other content, so a page id falls
                // through to the date folders.
                if (_contentRepository.TryGet<ContentFolder>(contentref, out contentFolder))
                {
                    return contentFolder.ContentLink;
                }

            }

            var rootFolder = _cymevexSettings.RootFolderId;
            var folders = _contentRepository.GetChildren<ContentFolder>(rootFolder);
            // Uses server local time, and the month is not zero-padded: the third month gives a
            // folder named "3", not "03".
            var newYear = DateTime.Now.Year.ToString();
            var newMonth = DateTime.Now.Month.ToString();

            // Names match case-insensitively; if two children share a name, the first one returned
            // wins.
            contentFolder = folders.FirstOrDefault(f => string.Equals(f.Name, newYear, StringComparison.OrdinalIgnoreCase));
            if (contentFolder == null)
            {
                contentFolder = CreateFolder(newYear, rootFolder);
            }

            var monthFolder = _contentRepository
                .GetChildren<ContentFolder>(contentFolder.ContentLink)
                .FirstOrDefault(f => string.Equals(f.Name, newMonth, StringComparison.OrdinalIgnoreCase));

            if (monthFolder == null)
            {
                monthFolder = CreateFolder(newMonth, contentFolder.ContentLink);
            }

            return monthFolder.ContentLink;
        }

        /// <summary>
        /// Saves a new folder under the parent and reloads it, so the caller gets the stored
        /// instance with its content link.
        /// </summary>
        private ContentFolder CreateFolder(string folderName, ContentReference parentFolder)
        {
            var newFolder = _contentRepository.GetDefault<ContentFolder>(parentFolder);
            newFolder.Name = folderName;

            var newFolderReference = _contentRepository.Save(newFolder);
            return _contentRepository.Get<ContentFolder>(newFolderReference);
        }
    }
}
