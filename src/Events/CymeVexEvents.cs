/*
 * The add-on's events, one shared instance: a site subscribes to ImageDownloading (cancellable),
 * ImageDownloaded and ImageDeleted, and the add-on raises them by key.
 */
using System;
using System.Collections.Generic;
using EPiServer.ServiceLocation;

namespace Cymevex.Norravan.Plugins.Optimizely.Events
{
    /// <summary>
    /// One instance serves the whole site, so handlers a site adds and events the add-on raises
    /// meet in the same dictionary.
    /// </summary>
    [ServiceConfiguration(typeof(CymeVexEvents), Lifecycle = ServiceInstanceScope.Singleton)]
    public class CymeVexEvents
    {
        public const string ImageDownloadingEvent = "ImageDownloading";
        public const string ImageDownloadedEvent = "ImageDownloaded";
        public const string ImageDeletedEvent = "ImageDeleted";

        /// <summary>
        /// One combined delegate per event key, read and changed only under a lock on the
        /// dictionary.
        /// </summary>
        private readonly Dictionary<string, EventHandler<CymeVexImageEventArgs>> _handlers = new Dictionary<string, EventHandler<CymeVexImageEventArgs>>();

        public event EventHandler<CymeVexImageEventArgs> ImageDownloading
        {
            add => Change(ImageDownloadingEvent, value, true);
            remove => Change(ImageDownloadingEvent, value, false);
        }

        public event EventHandler<CymeVexImageEventArgs> ImageDownloaded
        {
            add => Change(ImageDownloadedEvent, value, true);
            remove => Change(ImageDownloadedEvent, value, false);
        }

        public event EventHandler<CymeVexImageEventArgs> ImageDeleted
        {
            add => Change(ImageDeletedEvent, value, true);
            remove => Change(ImageDeletedEvent, value, false);
        }

        private void Change(string key, EventHandler<CymeVexImageEventArgs> handler, bool add)
        {
            lock (_handlers)
            {
                // For a key not yet seen current stays null: null + handler is handler, and
                // removing the last handler stores null.
                _handlers.TryGetValue(key, out var current);
                _handlers[key] = add ? current + handler : current - handler;
            }
        }

        /// <summary>Calls the handlers of the event; false when one of them cancelled.</summary>
        public bool RaiseCymeVexEvent(string eventKey, object sender, CymeVexImageEventArgs eventArgs)
        {
            EventHandler<CymeVexImageEventArgs> handlers;
            // Only the lookup is locked; delegates are immutable, so the copy is invoked outside
            // the lock and other threads never wait on handlers.
            lock (_handlers) _handlers.TryGetValue(eventKey, out handlers);
            handlers?.Invoke(sender, eventArgs);
            // Every handler runs even after one cancels, and a later one may reset Cancel; with no
            // handlers the caller's own Cancel value decides.
            return !eventArgs.Cancel;
        }
    }
}
