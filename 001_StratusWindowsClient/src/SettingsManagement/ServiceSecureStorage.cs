using System.Security;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Cryptography.Interface.Certificate;

namespace Stratus.WindowsClient.SettingsManagement
{
    /// <summary>
    /// The service keeps one set of credentials. Every profile id is ignored and mapped to the
    /// empty id.
    /// </summary>
    public class ServiceSecureStorage : SecureStorage
    {
        public ServiceSecureStorage(ICertificateManager certificateManager, Keychain keychain) : base(certificateManager, keychain)
        {
        }

        public override Credentials FetchCredentials(string _) 
        {
            return base.FetchCredentials(string.Empty);
        }

        public override void StoreCredentials(Credentials credentials, string _)
        {
            base.StoreCredentials(credentials, string.Empty);
        }

        public override void RemoveCredentials(string _)
        {
            base.RemoveCredentials(string.Empty);
        }
        
        /// <summary>
        /// The empty id is the service's own slot, so in the service it is never reported as legacy
        /// credentials.
        /// </summary>
        public override Credentials FetchLegacyCredentials()
        {
            return null;
        }
    }
}
