/*
 * Keeps one stored text value per user, such as a picker query string, in a dynamic data store
 * keyed by the encrypted user name. Reads and writes both encrypt the given name first and then
 * look through the store for a row with that value.
 */
using EPiServer.Data;
using EPiServer.Data.Dynamic;
using EPiServer.ServiceLocation;
using Cymevex.Norravan.Plugins.Optimizely.Interfaces;
using System.Linq;

namespace Cymevex.Norravan.Plugins.Optimizely
{
    [ServiceConfiguration(typeof(ICymevexUserDataService))]
    internal class CymevexUserDataService : ICymevexUserDataService
    {
        private readonly ICryptographyService _cryptographyService;
        private readonly DynamicDataStoreFactory _dynamicDataStoreFactory;

        /// <summary>
        /// Each access asks the factory for the CymevexUserData store, mapped to UserData.
        /// </summary>
        public DynamicDataStore Store => _dynamicDataStoreFactory.CreateStore("CymevexUserData", typeof(UserData));

        public CymevexUserDataService(ICryptographyService cryptographyService, DynamicDataStoreFactory dynamicDataStoreFactory)
        {
            _cryptographyService = cryptographyService;
            _dynamicDataStoreFactory = dynamicDataStoreFactory;
        }

        public bool TryGetProfileValue(string username, out string queryString)
        {
            var item = GetItem(username);

            if (item == null)
            {
                // When no row exists, the caller gets an empty string and false.
                queryString = string.Empty;
                return false;
            }

            queryString = item.Data;
            return true;
        }

        public bool TrySetProfileValue(string username, string queryString)
        {
            var item = GetItem(username);

            if (item == null)
            {
                item = new UserData
                {
                    UserId = _cryptographyService.Encrypt(username),
                    Data = queryString
                };
            }
            item.Data = queryString;
            // Save returns the item's identity, and a null result is reported as false; a row that
            // was found is updated, and a new item is added.
            var result = Store.Save(item);

            if (result != null)
                return true;

            return false;
        }

        private UserData GetItem(string userid)
        {
            // Rows are matched on encrypted values, so a row is found again only if Encrypt
            // returns the same output for the same name.
            userid = _cryptographyService.Encrypt(userid);
            return Store.Items<UserData>().FirstOrDefault(d => d.UserId == userid);
        }

        [EPiServerDataStore(AutomaticallyCreateStore = true, AutomaticallyRemapStore = true)]
        public class UserData : IDynamicData
        {
            public string UserId { get; set; }

            public string Data { get; set; }

            public Identity Id { get; set; }
        }
    }
}
