using System.IO;
using System.Security.Cryptography;
using System.Text;
using Optional;
using Shared.Utility;
using Json = Shared.Utility.Json;

namespace Stratus.WindowsClient.SettingsManagement.DpApi
{
    /// <summary>
    /// Keeps a string map as DPAPI-encrypted JSON in one file. Only the same Windows user can
    /// decrypt it.
    /// </summary>
    public class DpApiStorage<T> where T : IDpApiDictionary, new()
    {
        private readonly string _dataPath;
        /// <summary>
        /// Extra entropy passed to Protect and Unprotect. Changing it makes any existing file
        /// unreadable.
        /// </summary>
        private const string StorageEntropy = "STORAGE_ENTROPY_PLACEHOLDER";

        public DpApiStorage(string filePath)
        {
            _dataPath = filePath;
        }

        /// <summary>
        /// Creates an empty file when none exists. ReadProtectedData treats a zero-length file as
        /// holding no entries.
        /// </summary>
        private void CreatePathIfNotExists()
        {
            if (File.Exists(_dataPath))
                return;

            // Creates all directories and subdirectories in the specified path unless they already exist.
            var directoryPath = Path.GetDirectoryName(_dataPath);
            Directory.CreateDirectory(directoryPath);

            using (File.Create(_dataPath))
            {
                // file created here
            } // file will be closed implicitly
        }

        public bool CanWrite()
        {
            CreatePathIfNotExists();
            return File.Exists(_dataPath);
        }

        public bool CanRead()
        {
            CreatePathIfNotExists();
            return File.Exists(_dataPath);
        }

        public bool StoreProtectedData(T dataContract)
        {
            // This method does not create the file. CanWrite must have created it first, otherwise
            // it returns false and nothing is stored.
            if (!File.Exists(_dataPath))
                return false;

            var data = Json.Serializer.ToJson(dataContract);
            var clearTextBytes = Encoding.UTF8.GetBytes(data);
            var entropyBytes = Encoding.UTF8.GetBytes(StorageEntropy);

            var protectedBytes = ProtectedData.Protect(
                clearTextBytes, entropyBytes, DataProtectionScope.CurrentUser);

            // Truncate clears the old contents, so a shorter payload leaves no stale bytes at the
            // end of the file.
            using (var outFile = File.Open(_dataPath, FileMode.Truncate))
            {
                outFile.Write(protectedBytes, 0, protectedBytes.Length);
                return true;
            }
        }

        public Option<T> ReadProtectedData()
        {
            if (!File.Exists(_dataPath))
                return Option.None<T>();

            using (var inFile = File.Open(_dataPath, FileMode.Open))
            {
                // Check if we have data
                if (inFile.Length == 0L)
                {
                    return Option.None<T>();
                }

                using (var ms = new MemoryStream())
                {
                    var buffer = new byte[512];
                    var bytesRead = 0;

                    // Reads in 512-byte chunks until Read returns 0, so files larger than the
                    // buffer are read whole.
                    while ((bytesRead = inFile.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ms.Write(buffer, 0, bytesRead);
                    }

                    // Get protected stored data from file
                    var protectedBytes = ms.ToArray();
                    var entropyBytes = Encoding.UTF8.GetBytes(StorageEntropy);

                    // Decrypt it using current user account (Windows API side)
                    var clearBytes = ProtectedData.Unprotect(
                        protectedBytes, entropyBytes, DataProtectionScope.CurrentUser);

                    // Transform byte[] to string
                    var data = Encoding.UTF8.GetString(clearBytes);

                    var dataContract = Json.Serializer.ToObject<T>(data);

                    return Option.Some(dataContract);
                }
            }
        }
    }
}
