/*
 * Keeps string values by id in one stored contract of type T, whose Dictionary holds every entry.
 * Each call works through the single storage field: it checks CanRead (and CanWrite for changes),
 * reads the whole contract as an Option, edits its dictionary and writes the whole contract back.
 * Reads of unreadable or absent data fall back to null or an empty list, and changes are skipped
 * without error when the storage cannot be read or written.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Optional;
using Optional.Unsafe;

namespace Stratus.WindowsClient.SettingsManagement.DpApi
{
            public class DpApiKeychain<T> where T : IDpApiDictionary, new()
        {
            private readonly DpApiStorage<T> _storage;

            public DpApiKeychain(string path)
            {
                _storage = new DpApiStorage<T>(path);
            }

            public string Get(string id)
            {
                if (!_storage.CanRead())
                {
                    return null;
                }

                // Filter turns a contract without the id into None, so Map never indexes a missing
                // key and ValueOrDefault yields null for it.
                var optionalResult = _storage.ReadProtectedData()
                    .Filter(contract => contract.Dictionary.ContainsKey(id))
                    .Map(contract => contract.Dictionary[id]);

                return optionalResult.ValueOrDefault();
            }

            public void Store(string id, string value)
            {
                // Both checks are needed because every change reads the whole contract and then
                // writes it back.
                if (!_storage.CanRead() || !_storage.CanWrite())
                {
                    return;
                }

                _storage.ReadProtectedData()
                    .Match(
                        contract => {
                            // The indexer overwrites the value of an existing id instead of
                            // throwing on a duplicate.
                            contract.Dictionary[id] = value;
                            _storage.StoreProtectedData(contract);
                        },
                        () => {
                            // When nothing can be read yet, a fresh contract holding only this
                            // entry becomes the stored data; the new() constraint on T allows
                            // creating it.
                            var tokenContract = new T { Dictionary = new Dictionary<string, string> { { id, value } } };
                            _storage.StoreProtectedData(tokenContract);
                        }
                    );
            }

            public void Remove(string id)
            {
                if (!_storage.CanRead() || !_storage.CanWrite())
                {
                    return;
                }

                _storage.ReadProtectedData()
                    .MatchSome(contract => {
                        var dictionary = contract.Dictionary;
                        if (!dictionary.ContainsKey(id))
                        {
                            return;
                        }

                        dictionary.Remove(id);
                        contract.Dictionary = dictionary;
                        _storage.StoreProtectedData(contract);
                    });
            }

            public List<string> GetIds()
            {
                if (!_storage.CanRead())
                {
                    return new List<string>();
                }

                var optionalResult = _storage.ReadProtectedData();
                return optionalResult.Map(contract => contract.Dictionary.Keys.ToList()).ValueOr(new List<string>());
            }
        }
}
