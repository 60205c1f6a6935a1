using Shared.Client.Tokens;
using Shared.Cryptography.Interface.Certificate;
using Stratus.WindowsClient.SettingsManagement;

namespace Stratus.WindowsClient.Plap.Configuration
{
    /// <summary>
    /// Keeps at most one credential set in memory, whatever name is given.
    /// </summary>
    public class PlapSecureStorage : SecureStorage
    {
        private Credentials _credentials = NullCredentials;
        private static readonly Credentials NullCredentials = new Credentials("",""); 
        public PlapSecureStorage(ICertificateManager certificateManager, Keychain keychain) : base(certificateManager, keychain)
        {
        }

        public override bool HasCredentials(string name)
        {
            return _credentials != null && !_credentials.IsNullOrEmpty();
        }

        public override Credentials FetchCredentials(string name)
        {
            var temporaryCredentials = _credentials;
            // Reset right after reading, so each stored credential can be fetched once.
            _credentials = NullCredentials;
            return temporaryCredentials;
        }

        public override void StoreCredentials(Credentials credentials, string name)
        {
            _credentials = credentials;
        }

        public override void RemoveCredentials(string name)
        {
            _credentials = NullCredentials;
        }

        /// <summary>
        /// Legacy credentials never apply here.
        /// </summary>
        public override Credentials FetchLegacyCredentials() { return null; }
    }
}
