/*
 * Stand-in for the CMS (Optimizely/EPiServer CMS 12): dynamic data stores, kept in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.Data
{
    public class Identity
    {
        public Guid ExternalId { get; set; }

        public static Identity NewIdentity() => new Identity { ExternalId = Guid.NewGuid() };
    }
}

namespace EPiServer.Data.Dynamic
{
    using EPiServer.Data;

    public interface IDynamicData
    {
        Identity Id { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class EPiServerDataStoreAttribute : Attribute
    {
        public bool AutomaticallyCreateStore { get; set; }
        public bool AutomaticallyRemapStore { get; set; }
    }

    public class DynamicDataStoreFactory
    {
        /// <summary>
        /// Stores live only in process memory, and storeType is ignored. The CMS defines a store's
        /// columns from that type and keeps the store in its database.
        /// </summary>
        private readonly Dictionary<string, DynamicDataStore> _stores = new Dictionary<string, DynamicDataStore>();

        /// <summary>Returns the store of that name, made on first use.</summary>
        public DynamicDataStore CreateStore(string storeName, Type storeType)
        {
            lock (_stores)
            {
                if (!_stores.TryGetValue(storeName, out var store))
                    _stores[storeName] = store = new DynamicDataStore();
                return store;
            }
        }
    }

    public class DynamicDataStore
    {
        private readonly Dictionary<Guid, object> _items = new Dictionary<Guid, object>();

        /// <summary>Adds the item, or replaces the one with the same Id; returns its Id.</summary>
        public Identity Save(object value)
        {
            var identity = (value as IDynamicData)?.Id ?? Identity.NewIdentity();
            if (value is IDynamicData data) data.Id = identity;
            lock (_items) _items[identity.ExternalId] = value;
            return identity;
        }

        public IQueryable<T> Items<T>()
        {
            lock (_items) return _items.Values.OfType<T>().ToList().AsQueryable();
        }
    }
}
