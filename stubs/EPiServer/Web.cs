/*
 * Stand-in for the CMS (Optimizely/EPiServer CMS 12): the site, URLs, media type resolution, the
 * current user, logging, and the web initialization module, which lays out the content tree
 * (root page, start page, global and site asset folders, content assets root) and the site
 * definition from the settings Cms:Site:Id and Cms:Site:SiteUrl.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using EPiServer.Core;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace EPiServer.Web
{
    public class SiteDefinition
    {
        /// <summary>
        /// One static site serves every request, and it is replaced when the initialization module
        /// runs. The CMS resolves the current site definition from the request's host among its
        /// stored sites.
        /// </summary>
        public static SiteDefinition Current { get; set; } = new SiteDefinition();

        public Guid Id { get; set; }
        public Uri SiteUrl { get; set; }
        public ContentReference StartPage { get; set; } = ContentReference.EmptyReference;
        public ContentReference GlobalAssetsRoot { get; set; } = ContentReference.EmptyReference;
        public ContentReference SiteAssetsRoot { get; set; } = ContentReference.EmptyReference;
        public ContentReference ContentAssetsRoot { get; set; } = ContentReference.EmptyReference;
    }

    public class UIOptions
    {
        public bool AutoPublishMediaOnUpload { get; set; }
    }

    public interface IUrlSegmentCreator { }

    internal class UrlSegmentCreator : IUrlSegmentCreator { }

    public class TemplateResolver { }

    public enum ContextMode { Default, Edit }

    public class VirtualPathArguments
    {
        public ContextMode ContextMode { get; set; }
    }

    /// <summary>Picks the media type registered for a file extension.</summary>
    public class ContentMediaResolver
    {
        private readonly Dictionary<string, Type> _types = new Dictionary<string, Type>();

        internal void Register(Type mediaType, IEnumerable<string> extensions)
        {
            foreach (var extension in extensions) _types.TryAdd(extension, mediaType);
        }

        public Type GetFirstMatching(string extension) =>
            _types.TryGetValue((extension ?? "").TrimStart('.').ToLowerInvariant(), out var type) ? type : null;
    }

    public class InitializationModule : IInitializableModule
    {
        public void Initialize(InitializationEngine context)
        {
            var repository = context.Locate.Advanced.GetInstance<IContentRepository>();
            var settings = context.Locate.Advanced.GetInstance<IConfiguration>().GetSection("Cms:Site");
            ContentReference Create<T>(string name, ContentReference parent) where T : IContent
            {
                var content = repository.GetDefault<T>(parent);
                content.Name = name;
                return repository.Save(content);
            }

            // The root page, start page and asset folders are created anew each time this runs.
            // The CMS finds them already stored in its database.
            ContentReference.RootPage = Create<PageData>("Root", ContentReference.EmptyReference);
            ContentReference.GlobalBlockFolder = Create<ContentFolder>("For All Sites", ContentReference.RootPage);
            var startPage = Create<PageData>("Start", ContentReference.RootPage);
            ContentReference.SiteBlockFolder = Create<ContentFolder>("For This Site", startPage);
            SiteDefinition.Current = new SiteDefinition
            {
                Id = Guid.TryParse(settings["Id"], out var id) ? id : Guid.NewGuid(),
                SiteUrl = new Uri(settings["SiteUrl"] ?? "http://localhost/"),
                StartPage = startPage,
                GlobalAssetsRoot = ContentReference.GlobalBlockFolder,
                SiteAssetsRoot = ContentReference.SiteBlockFolder,
                ContentAssetsRoot = Create<ContentFolder>("SysContentAssets", ContentReference.RootPage)
            };
        }

        public void Uninitialize(InitializationEngine context) { }
    }
}

namespace EPiServer.Web.Routing
{
    public class UrlResolver
    {
        /// <summary>Media are served at /media/{id}/{name}; other content has no URL here.</summary>
        public string GetUrl(ContentReference contentLink, string language, VirtualPathArguments virtualPathArguments)
        {
            // The language and virtualPathArguments are ignored, and only media get a URL, as
            // /media/{id}/{name}. The CMS also builds routed URLs for pages, in the asked language
            // and context mode.
            var content = ServiceLocator.Current.GetInstance<IContentLoader>().Get<IContent>(contentLink);
            return content is MediaData ? $"/media/{contentLink.ID}/{Uri.EscapeDataString(content.Name)}" : null;
        }
    }
}

namespace EPiServer.Security
{
    /// <summary>
    /// Only three of the CMS's levels are here. The flags in between, Create 2 to Administer 32,
    /// which add up with Read to FullAccess's 63, are left out.
    /// </summary>
    public enum AccessLevel { NoAccess = 0, Read = 1, FullAccess = 63 }

    public static class PrincipalInfo
    {
        /// <summary>The current request's user, or an anonymous one outside a request.</summary>
        public static ClaimsPrincipal CurrentPrincipal =>
            ServiceLocator.Current?.GetInstance<IHttpContextAccessor>().HttpContext?.User ?? new ClaimsPrincipal(new ClaimsIdentity());
    }
}

namespace EPiServer.Logging
{
    public enum Level { Trace, Debug, Information, Warning, Error, Critical }

    public interface ILogger
    {
        void Log(Level level, string message, Exception exception = null);
    }

    public static class LoggerExtensions
    {
        public static void Debug(this ILogger logger, string message, Exception exception = null) => logger.Log(Level.Debug, message, exception);
        public static void Information(this ILogger logger, string message, Exception exception = null) => logger.Log(Level.Information, message, exception);
        public static void Warning(this ILogger logger, string message, Exception exception = null) => logger.Log(Level.Warning, message, exception);
        public static void Error(this ILogger logger, string message, Exception exception = null) => logger.Log(Level.Error, message, exception);
    }

    /// <summary>Loggers that write to the console, from the level in CMS_LOG_LEVEL (Information by default).</summary>
    public static class LogManager
    {
        /// <summary>
        /// Messages go straight to the console, filtered by this one level. The CMS's LogManager
        /// hands them to the application's configured logging instead.
        /// </summary>
        private static readonly Level Minimum = Enum.TryParse<Level>(Environment.GetEnvironmentVariable("CMS_LOG_LEVEL"), out var level) ? level : Level.Information;

        public static ILogger GetLogger() => new ConsoleLogger("EPiServer");

        public static ILogger GetLogger(Type type) => new ConsoleLogger(type.FullName);

        private class ConsoleLogger : ILogger
        {
            private readonly string _name;

            public ConsoleLogger(string name) { _name = name; }

            public void Log(Level level, string message, Exception exception = null)
            {
                if (level >= Minimum)
                    Console.WriteLine($"{level}: {_name}: {message}{(exception == null ? "" : Environment.NewLine + exception)}");
            }
        }
    }
}
