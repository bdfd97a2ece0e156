/*
 * Stand-in for the CMS (Optimizely/EPiServer CMS 12): the content model and an in-memory content
 * repository, content types, asset folders, identity mappings and blobs. Nothing is persisted;
 * everything lives as long as the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Blobs;
using EPiServer.Security;
using EPiServer.Web;

namespace EPiServer
{
    using EPiServer.Core;

    public interface IContentLoader
    {
        T Get<T>(ContentReference contentLink) where T : IContent;
        T Get<T>(Guid contentGuid) where T : IContent;
        bool TryGet<T>(ContentReference contentLink, out T content) where T : IContent;
        IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContent;
        IEnumerable<ContentReference> GetDescendents(ContentReference contentLink);
    }

    /// <summary>A URL property's value type; the add-on names it only to register an editor for it.</summary>
    public class Url { }
}

namespace EPiServer.DataAccess
{
    public enum SaveAction { Save, Publish }
}

namespace EPiServer.Core
{
    using EPiServer.DataAccess;

    public class ContentReference
    {
        public static readonly ContentReference EmptyReference = new ContentReference(0);

        public ContentReference(int id, int workId = 0) { ID = id; WorkID = workId; }

        /// <summary>Parses "12" or "12_34" (id and version); anything else throws.</summary>
        public ContentReference(string complexReference)
        {
            var parts = complexReference.Split('_');
            ID = int.Parse(parts[0]);
            WorkID = parts.Length > 1 ? int.Parse(parts[1]) : 0;
        }

        public int ID { get; }
        public int WorkID { get; }

        public static ContentReference RootPage { get; internal set; } = EmptyReference;
        public static ContentReference GlobalBlockFolder { get; internal set; } = EmptyReference;
        public static ContentReference SiteBlockFolder { get; internal set; } = EmptyReference;

        public static bool IsNullOrEmpty(ContentReference contentLink) => contentLink == null || contentLink.ID == 0;

        public override bool Equals(object obj) => obj is ContentReference other && other.ID == ID && other.WorkID == WorkID;
        public override int GetHashCode() => HashCode.Combine(ID, WorkID);
        public override string ToString() => WorkID > 0 ? ID + "_" + WorkID : ID.ToString();
    }

    public interface IContent
    {
        ContentReference ContentLink { get; set; }
        ContentReference ParentLink { get; set; }
        Guid ContentGuid { get; set; }
        string Name { get; set; }
        PropertyDataCollection Property { get; }
    }

    /// <summary>Base of every content item; Property reaches the C# properties its content type declares.</summary>
    public abstract class ContentData : IContent
    {
        public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
        public ContentReference ParentLink { get; set; } = ContentReference.EmptyReference;
        public Guid ContentGuid { get; set; }
        public string Name { get; set; }
        public PropertyDataCollection Property => new PropertyDataCollection(this);

        public IContent CreateWritableClone() => (IContent)MemberwiseClone();
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly object _owner;

        internal PropertyDataCollection(object owner) { _owner = owner; }

        /// <summary>Null when the content type declares no property of that name.</summary>
        public PropertyData this[string name]
        {
            get
            {
                var property = _owner.GetType().GetProperty(name);
                return property == null || property.DeclaringType.Assembly == typeof(ContentData).Assembly ? null : new PropertyData(_owner, property);
            }
        }

        public IEnumerator<PropertyData> GetEnumerator() => _owner.GetType().GetProperties()
            .Where(p => p.DeclaringType.Assembly != typeof(ContentData).Assembly).Select(p => new PropertyData(_owner, p)).GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PropertyData
    {
        private readonly object _owner;
        private readonly PropertyInfo _property;

        internal PropertyData(object owner, PropertyInfo property) { _owner = owner; _property = property; }

        public string Name => _property.Name;

        public object Value
        {
            get => _property.GetValue(_owner);
            set => _property.SetValue(_owner, value);
        }
    }

    public class PageData : ContentData { }

    public class ContentFolder : ContentData { }

    public class ContentAssetFolder : ContentFolder
    {
        public Guid ContentOwnerID { get; set; }
    }

    public class MediaData : ContentData
    {
        public Blob BinaryData { get; set; }
        public Uri BinaryDataContainer { get; set; }
    }

    public class ImageData : MediaData { }

    public interface IContentRepository : IContentLoader
    {
        T GetDefault<T>(ContentReference parentLink) where T : IContent;
        T GetDefault<T>(ContentReference parentLink, int contentTypeID) where T : IContent;
        ContentReference Save(IContent content);
        ContentReference Save(IContent content, SaveAction action, AccessLevel access);
        void Move(ContentReference contentLink, ContentReference destination, AccessLevel requiredSourceAccess, AccessLevel requiredDestinationAccess);
    }

    /// <summary>The content tree, in memory. Save keeps the saved instance itself.</summary>
    internal class ContentRepository : IContentRepository
    {
        private readonly Dictionary<int, IContent> _items = new Dictionary<int, IContent>();
        private readonly ContentTypeRepository _contentTypes;
        private int _lastId;

        public ContentRepository(ContentTypeRepository contentTypes) { _contentTypes = contentTypes; }

        private IContent Find(ContentReference link)
        {
            lock (_items)
                return link != null && _items.TryGetValue(link.ID, out var content) ? content : null;
        }

        public T Get<T>(ContentReference contentLink) where T : IContent
        {
            // Returns the stored, writable instance and throws KeyNotFoundException on a missing
            // id, whereas the CMS returns read-only instances and throws ContentNotFoundException.
            var content = Find(contentLink) ?? throw new KeyNotFoundException("Content not found: " + contentLink);
            return content is T typed ? typed : throw new InvalidCastException($"Content {contentLink} is not {typeof(T).Name}");
        }

        public T Get<T>(Guid contentGuid) where T : IContent
        {
            IContent content;
            lock (_items) content = _items.Values.FirstOrDefault(c => c.ContentGuid == contentGuid);
            return content == null ? throw new KeyNotFoundException("Content not found: " + contentGuid) : Get<T>(content.ContentLink);
        }

        public bool TryGet<T>(ContentReference contentLink, out T content) where T : IContent
        {
            var found = Find(contentLink);
            content = found is T typed ? typed : default;
            return found is T;
        }

        public IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContent
        {
            lock (_items) return _items.Values.Where(c => c.ParentLink.ID == contentLink.ID).OfType<T>().ToList();
        }

        public IEnumerable<ContentReference> GetDescendents(ContentReference contentLink)
        {
            var result = new List<ContentReference>();
            foreach (var child in GetChildren<IContent>(contentLink))
            {
                result.Add(child.ContentLink);
                result.AddRange(GetDescendents(child.ContentLink));
            }
            return result;
        }

        public T GetDefault<T>(ContentReference parentLink) where T : IContent => GetDefault<T>(parentLink, _contentTypes.Load(typeof(T)).ID);

        public T GetDefault<T>(ContentReference parentLink, int contentTypeID) where T : IContent
        {
            var content = (T)Activator.CreateInstance(_contentTypes.Load(contentTypeID).ModelType);
            content.ParentLink = parentLink;
            content.ContentGuid = Guid.NewGuid();
            if (content is MediaData media)
                media.BinaryDataContainer = new Uri($"blob://default/{content.ContentGuid:N}/");
            return content;
        }

        public ContentReference Save(IContent content) => Save(content, SaveAction.Save, AccessLevel.NoAccess);

        /// <summary>
        /// SaveAction and AccessLevel are ignored in this stub: nothing is published or versioned
        /// and no access is checked, unlike the CMS, which checks access unless NoAccess is passed.
        /// </summary>
        public ContentReference Save(IContent content, SaveAction action, AccessLevel access)
        {
            lock (_items)
            {
                if (ContentReference.IsNullOrEmpty(content.ContentLink))
                    content.ContentLink = new ContentReference(++_lastId);
                if (content.ContentGuid == Guid.Empty)
                    content.ContentGuid = Guid.NewGuid();
                _items[content.ContentLink.ID] = content;
                return content.ContentLink;
            }
        }

        /// <summary>
        /// Both access levels are ignored, unlike the CMS, which checks them; only the existence of
        /// the destination is verified.
        /// </summary>
        public void Move(ContentReference contentLink, ContentReference destination, AccessLevel requiredSourceAccess, AccessLevel requiredDestinationAccess)
        {
            Get<IContent>(destination);
            lock (_items) Get<IContent>(contentLink).ParentLink = destination;
        }
    }

    /// <summary>Each content item's own asset folder, kept under the site's content assets root.</summary>
    public class ContentAssetHelper
    {
        private readonly IContentRepository _repository;

        public ContentAssetHelper(IContentRepository repository) { _repository = repository; }

        public ContentAssetFolder GetAssetFolder(ContentReference contentLink)
        {
            var owner = _repository.Get<IContent>(contentLink).ContentGuid;
            return _repository.GetChildren<ContentAssetFolder>(SiteDefinition.Current.ContentAssetsRoot).FirstOrDefault(f => f.ContentOwnerID == owner);
        }

        public ContentAssetFolder GetOrCreateAssetFolder(ContentReference contentLink)
        {
            var folder = GetAssetFolder(contentLink);
            if (folder != null) return folder;
            folder = _repository.GetDefault<ContentAssetFolder>(SiteDefinition.Current.ContentAssetsRoot);
            folder.ContentOwnerID = _repository.Get<IContent>(contentLink).ContentGuid;
            folder.Name = folder.ContentOwnerID.ToString();
            _repository.Save(folder);
            return folder;
        }
    }

    public class MappedIdentity
    {
        public Uri ExternalIdentifier { get; set; }
        public Guid ContentGuid { get; set; }
        public ContentReference ContentLink { get; set; }
    }

    /// <summary>Maps external identifiers (URIs) to content, in memory.</summary>
    public class IdentityMappingService
    {
        private readonly Dictionary<string, MappedIdentity> _mappings = new Dictionary<string, MappedIdentity>();

        public MappedIdentity Get(Uri externalIdentifier) => Get(externalIdentifier, false);

        /// <summary>The stand-in never creates a mapping on lookup; MapContent does that.</summary>
        public MappedIdentity Get(Uri externalIdentifier, bool createMissingMapping)
        {
            lock (_mappings) return _mappings.TryGetValue(externalIdentifier.AbsoluteUri, out var identity) ? identity : null;
        }

        public MappedIdentity MapContent(Uri externalIdentifier, IContent content)
        {
            var identity = new MappedIdentity { ExternalIdentifier = externalIdentifier, ContentGuid = content.ContentGuid, ContentLink = content.ContentLink };
            lock (_mappings) _mappings[externalIdentifier.AbsoluteUri] = identity;
            return identity;
        }
    }
}

namespace EPiServer.DataAbstraction
{
    public class ContentType
    {
        public int ID { get; set; }
        public Type ModelType { get; set; }
    }

    public interface IContentTypeRepository
    {
        ContentType Load(Type modelType);
    }

    /// <summary>Content types are made on first use of their model type.</summary>
    internal class ContentTypeRepository : IContentTypeRepository
    {
        private readonly List<ContentType> _types = new List<ContentType>();

        public ContentType Load(Type modelType)
        {
            lock (_types)
            {
                var type = _types.FirstOrDefault(t => t.ModelType == modelType);
                if (type == null)
                    _types.Add(type = new ContentType { ID = _types.Count + 1, ModelType = modelType });
                return type;
            }
        }

        public ContentType Load(int id)
        {
            lock (_types) return _types.First(t => t.ID == id);
        }
    }
}

namespace EPiServer.Framework.DataAnnotations
{
    /// <summary>Names the file extensions (comma-separated, no dots) that a media type is used for.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class MediaDescriptorAttribute : Attribute
    {
        public string ExtensionString { get; set; }
        internal IEnumerable<string> Extensions => ExtensionString.Split(',').Select(e => e.Trim().TrimStart('.').ToLowerInvariant());
    }
}

namespace EPiServer.Framework.Blobs
{
    /// <summary>Binary data, held in memory.</summary>
    public class Blob
    {
        private byte[] _data = Array.Empty<byte>();

        public Blob(Uri id) { ID = id; }

        public Uri ID { get; }

        public long Length => _data.Length;

        public virtual void Write(Stream data)
        {
            using var buffer = new MemoryStream();
            data.CopyTo(buffer);
            _data = buffer.ToArray();
        }

        public virtual Stream OpenRead() => new MemoryStream(_data, false);
    }

    public interface IBlobFactory
    {
        Blob CreateBlob(Uri container, string extension);
    }

    internal class MemoryBlobFactory : IBlobFactory
    {
        public Blob CreateBlob(Uri container, string extension) => new Blob(new Uri(container, Guid.NewGuid().ToString("N") + extension));
    }
}
