/*
 * Runs a stoppable scheduled job that finds every media item implementing ICymeVexMedia and hands
 * each one to the synchronizer. It searches the global and site block folders and each page's
 * asset folder. Execute runs one pass per configured settings set, then one pass with the default
 * settings if nothing was checked; each pass first validates its settings and throws if they are
 * incomplete. The counters and message are instance fields, so every pass adds to the same totals
 * that form the returned summary; each media item is synchronized once per run, by the first pass
 * that reaches it. Stop only sets a flag that the item loop checks, and the Force
 * subclass differs only by passing ForceUpdate as true.
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.PlugIn;
using EPiServer.Scheduler;
using EPiServer.ServiceLocation;
using Cymevex.Norravan.Plugins.Optimizely.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EPiServer;
using EPiServer.Logging;

namespace Cymevex.Norravan.Plugins.Optimizely.ScheduledJobs
{
    [ScheduledPlugIn(DisplayName = "CymeVex - Synchronize assets", Description = "Synchronizes previously imported assets from CymeVex")]
    public class CymeVexUpdateScheduledJob : ScheduledJobBase
    {
        private readonly IContentLoader _contentLoader;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly ICymeVexSettingsManager _cymevexSettingsManager;
        private readonly ICymeVexSynchronizer _cymevexSynchronizer;
        private readonly ContentAssetHelper contentAssetHelper;
        /// <summary>
        /// Set by Stop and read before each item, so a stop takes effect between items, never in
        /// the middle of one.
        /// </summary>
        private bool _stopSignaled;
        /// <summary>
        /// Media already handed to the synchronizer in this run; SynchronizeFile picks each item's
        /// settings from its own site, so a later settings set's pass skips them.
        /// </summary>
        private readonly HashSet<ContentReference> _synchronizedMedia = new HashSet<ContentReference>();
        private static readonly ILogger Logger = LogManager.GetLogger();

        /// <summary>
        /// Forces update of all images. Can be used on occasions when new or changed resolutions are added.
        /// </summary>
        protected bool ForceUpdate = false;

        /// <summary>
        /// Running totals for the whole Execute call; nothing in this class resets them, so they
        /// sum over every pass made by this instance.
        /// </summary>
        protected int _checkedItemsCount = 0;
        protected int _changedItemsCount = 0;
        protected int _failedItemsCount = 0;

        /// <summary>
        /// Parameterless constructor for the scheduler, which resolves each dependency through
        /// ServiceLocator.Current.
        /// </summary>
        public CymeVexUpdateScheduledJob() : this(
            ServiceLocator.Current.GetInstance<IContentLoader>(),
            ServiceLocator.Current.GetInstance<IContentTypeRepository>(),
            ServiceLocator.Current.GetInstance<ICymeVexSettingsManager>(),
            ServiceLocator.Current.GetInstance<ICymeVexSynchronizer>(),
            ServiceLocator.Current.GetInstance<ContentAssetHelper>()
            )
        {
        }

        /// <summary>
        /// Messages from the passes and from the synchronizer are appended with no separator and
        /// end the summary string.
        /// </summary>
        protected string _message = "";

        public CymeVexUpdateScheduledJob(IContentLoader contentLoader, IContentTypeRepository contentTypeRepository, ICymeVexSettingsManager cymevexSettingsManager, ICymeVexSynchronizer cymevexSynchronizer, ContentAssetHelper contentAssetHelper)
        {
            // Lets the scheduler offer stopping, which calls Stop below.
            IsStoppable = true;
            _contentLoader = contentLoader;
            _contentTypeRepository = contentTypeRepository;
            _cymevexSettingsManager = cymevexSettingsManager;
            _cymevexSynchronizer = cymevexSynchronizer;
            this.contentAssetHelper = contentAssetHelper;
        }

        public override void Stop()
        {
            _stopSignaled = true;
        }

        public override string Execute()
        {
            //Call OnStatusChanged to periodically notify progress of job for manually started jobs
            OnStatusChanged($"Starting execution of {GetType()}");

         if ((_cymevexSettingsManager.CymeVexConfigs != null) && _cymevexSettingsManager.CymeVexConfigs.Any())
         {
            foreach (var item in _cymevexSettingsManager.CymeVexConfigs)
            {
               // Each entry of CymeVexConfigs is itself a sequence; only the Settings of its
               // first element are used, and entries without one are skipped.
               var cfg = item.FirstOrDefault()?.Settings;
               if (cfg != null)
               {
                  RunFromSettings(cfg);
               }
            }
         }

         // The default settings run whenever the configured passes checked nothing, including when
         // configs exist but found no assets. For example, two configs that each find no media
         // still lead to a third pass with the default settings.
         if(_checkedItemsCount == 0)
                    {
                        RunFromSettings(ServiceLocator.Current.GetInstance<ICymeVexSettings>());
                    }

            return "Job Complete. Found a total of " + _checkedItemsCount.ToString() + " assets from CymeVex, updated " + _changedItemsCount.ToString() + " of these with " + _failedItemsCount.ToString() + " failed assets. " + _message;            
        }

        /// <summary>
        /// The settings argument is used only for validation; synchronization goes through the
        /// injected synchronizer.
        /// </summary>
        private void RunFromSettings(ICymeVexSettings cymevexSettings)
        {
            // An incomplete settings set throws ArgumentException out of Execute, so later
            // settings sets and the fallback pass do not run.
            ValidateJobSettings(cymevexSettings);

            var globalBlocks = GetAllMedia();
            var allAssets = GetAllAssetsAcrossSite(ContentReference.RootPage);
            // Both sources are lazy iterators, and Union drops repeated items by their default
            // equality. The Any check starts a walk that stops at the first hit, and the foreach
            // then starts the whole walk again.
            var medias = globalBlocks.Union(allAssets);
            if (!medias.Any())
            {
                _message+= "No files from cymevex found";
                return;
            }
            foreach (ICymeVexMedia media in medias)
            {
                //For long running jobs periodically check if stop is signaled and if so stop execution
                if (_stopSignaled)
                {
                    _message+="Stop of job was called";
                    return;
                }

                // A media item that is not MediaData reaches the synchronizer as null.
                MediaData data = media as MediaData;
                if (data != null && !_synchronizedMedia.Add(data.ContentLink))
                    continue;

                try
                {
                    // Result blocks until the asynchronous call finishes, and a failure surfaces
                    // as an exception that is caught below.
                    SynchronizationBatchReturnValue syncResult = _cymevexSynchronizer.SynchronizeItem(data, ForceUpdate).Result;
                    _checkedItemsCount += syncResult.CheckedItemCount;
                    _changedItemsCount += syncResult.ChangedItemCount;
                    _failedItemsCount += syncResult.FailedItemCount;
                    if(!string.IsNullOrEmpty(syncResult.Message)) 
                    {
                       _message+= syncResult.Message;
                       }
                }
                catch (Exception exc)
                {
                    // An item that throws counts as one failure and adds no checked or changed
                    // count.
                    _failedItemsCount++;
                    Logger.Warning($"CymeVex update job: Failed processing media item {data?.ContentLink}. Continuing with next item.", exc);
                }
                // Progress is reported after every item, whether it succeeded or failed.
                OnStatusChanged(
                        "Job in progress: Found a total of " + _checkedItemsCount.ToString() + " assets from CymeVex, updated " + _changedItemsCount.ToString() + " of these with " + _failedItemsCount.ToString() + " failed assets.");
            }
        }

        /// <summary>
        /// Yields media under the global and site block folders that implements ICymeVexMedia and
        /// has a non-empty CymeVexUrl. Distinct avoids walking one folder twice when both
        /// references are equal, and empty references are dropped.
        /// </summary>
        public IEnumerable<ICymeVexMedia> GetAllMedia()
        {
            var globalRoots = new[] { ContentReference.GlobalBlockFolder, ContentReference.SiteBlockFolder }
                .Distinct().Where(r => !ContentReference.IsNullOrEmpty(r));

            foreach (var root in globalRoots)
            {
                foreach (ContentReference contentRef in _contentLoader.GetDescendents(root))
                {
                    // C# forbids yield inside a try that has a catch, so the match is kept in a
                    // local and yielded after the try.
                    ICymeVexMedia cymevexMedia = null;
                    try
                    {
                        // TryGet<MediaData> returns false for content that is not MediaData, so
                        // such items are passed over.
                        if (_contentLoader.TryGet<MediaData>(contentRef, out var mediaData) && mediaData is ICymeVexMedia candidate)
                        {
                            if (!string.IsNullOrEmpty(candidate?.CymeVexUrl))
                            {
                                cymevexMedia = candidate;
                            }
                        }
                    }
                    catch
                    {
                        // Skip content that cannot be loaded or is not media.
                    }

                    if (cymevexMedia != null)
                        yield return cymevexMedia;
                }
            }
        }

        /// <summary>
        /// Walks every descendant of startRoot, not only its direct children, keeping pages and
        /// yielding each ICymeVexMedia item in each page's asset folder. Unlike GetAllMedia, it
        /// does not require a CymeVexUrl. Each failure to list, load or resolve is logged and
        /// skipped, so one broken page or asset never ends the enumeration.
        /// </summary>
        public IEnumerable<ICymeVexMedia> GetAllAssetsAcrossSite(ContentReference startRoot)
        {
            IEnumerable<ContentReference> rootDescendants;
            try
            {
                rootDescendants = _contentLoader.GetDescendents(startRoot);
            }
            catch (Exception exc)
            {
                Logger.Warning($"CymeVex update job: Failed to enumerate descendants for root {startRoot}.", exc);
                // If the tree below the root cannot be listed, the sequence is empty.
                yield break;
            }

            foreach (var descendant in rootDescendants)
            {
                IContent pageContent;
                ContentAssetFolder contentAssetsFolder;
                IEnumerable<ContentReference> descendants;

                try
                {
                    // Content that cannot be loaded or is not PageData is skipped without logging.
                    if (!_contentLoader.TryGet<IContent>(descendant, out pageContent) ||
                        !(pageContent is PageData))
                    {
                        continue;
                    }
                }
                catch (Exception exc)
                {
                    Logger.Warning($"CymeVex update job: Failed loading page {descendant}. Continuing with next page.", exc);
                    continue;
                }

                try
                {
                    contentAssetsFolder = contentAssetHelper.GetAssetFolder(descendant);
                }
                catch(Exception exc)
                {
                    Logger.Warning($"CymeVex update job: Failed resolving asset folder for page {descendant}. Continuing with next page.", exc);
                    continue;
                }

                // A page without an asset folder gives null here and contributes nothing.
                if (contentAssetsFolder != null)
                {
                    try
                    {
                        descendants = _contentLoader.GetDescendents(contentAssetsFolder.ContentLink);
                    }
                    catch (Exception exc)
                    {
                        Logger.Warning($"CymeVex update job: Failed to enumerate assets in folder {contentAssetsFolder.ContentLink}. Continuing with next page.", exc);
                        continue;
                    }

                    foreach (var contentRef in descendants)
                    {
                        ICymeVexMedia cymevexMedia = null;
                        try
                        {
                            if (_contentLoader.TryGet<IContent>(contentRef, out var content) && content is ICymeVexMedia candidate)
                            {
                                cymevexMedia = candidate;
                            }
                        }
                        catch (Exception exc)
                        {
                            Logger.Warning($"CymeVex update job: Failed loading asset {contentRef}. Continuing with next asset.", exc);
                        }

                        if (cymevexMedia != null)
                            yield return cymevexMedia;
                    }
                }
            }
        }

        /// <summary>
        /// Throws ArgumentException unless the client id and secret, root folder and tenant URL are
        /// all set. It also throws unless some loaded assembly holds a concrete type implementing
        /// ICymeVexMedia whose name does not end in "Proxy". This type search scans every type of
        /// every loaded assembly on each pass.
        /// </summary>
        private void ValidateJobSettings(ICymeVexSettings cymevexSettings)
        {
            if (string.IsNullOrEmpty(cymevexSettings.ServerClientId) ||
                string.IsNullOrEmpty(cymevexSettings.ServerClientSecret))
            {
                throw new ArgumentException(
                    "Seems like you didn't complete the CymeVex configuration. Missing either ServerClientId, ServerClientSecret or both of them. Please check ICymeVexSettings implementation or Web.config Appsettings.");
            }

            if (ContentReference.IsNullOrEmpty(cymevexSettings.RootFolderId))
            {
                throw new ArgumentException("RootFolderId is not set. Please give it a value in AppSettings.");
            }

            if (string.IsNullOrWhiteSpace(cymevexSettings.CymeVexTenantUrl))
            {
                throw new ArgumentException("TenantUrl is not set. Please give it a value in AppSettings.");
            }

            var cymeVexMediaType = typeof(ICymeVexMedia);
            // An assembly with a dependency that cannot be loaded still offers the types that did load.
            var mediaContentType = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(s => { try { return s.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .FirstOrDefault(x => cymeVexMediaType.IsAssignableFrom(x) &&
                                     !x.IsInterface && !x.Name.EndsWith("Proxy"));
            if (mediaContentType == null)
            {
                throw new ArgumentException("A content type which implements the interface " +
                                            typeof(ICymeVexMedia).Name + " could not be found.");
            }
        }
    }

    /// <summary>
    /// The same job run with ForceUpdate set, listed separately in the scheduler.
    /// </summary>
    [ScheduledPlugIn(DisplayName = "CymeVex - Synchronize assets - Force", Description = "Synchronizes previously imported assets from CymeVex. Force download of images. Only to be run manually if needed")]
    public class CymeVexUpdateScheduledJobForce : CymeVexUpdateScheduledJob
    {
        public CymeVexUpdateScheduledJobForce() : base(
            ServiceLocator.Current.GetInstance<IContentLoader>(),
            ServiceLocator.Current.GetInstance<IContentTypeRepository>(),
            ServiceLocator.Current.GetInstance<ICymeVexSettingsManager>(),
            ServiceLocator.Current.GetInstance<ICymeVexSynchronizer>(),
            ServiceLocator.Current.GetInstance<ContentAssetHelper>()
            )
        {
            ForceUpdate = true;
        }
    }
}
