using System;
using System.Collections.Generic;
using System.IO;
using Shared.Client;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Windows.Shared.Resources;

namespace Stratus.WindowsClient.SettingsManagement
{
    public class ServiceSettingsManager : SettingsManager, IConfiguratorManager
    {  
        private readonly SecureStorage _secureStorage;
        private readonly Keychain _keyChain;

        private bool _isService = true;
        
        #region Keychain constants
        
        private const string ControllerUrlKey = "ControllerUrl";
        private const string AuthenticationCertificateKey = "AuthenticationCertificate"; 
        #endregion
        
        public ServiceSettingsManager(SecureStorage secureStorage, Keychain keyChain)
        {
            _secureStorage = secureStorage;
            _keyChain = keyChain;
        }
        /// <summary>
        /// Returns true unless OverrideIsService has changed it.
        /// </summary>
        public override bool IsService => _isService;

        public void OverrideIsService(bool isService)
        {
            _isService = isService;
        }

        #region IClientSettingsManager
 
        /// <summary>
        /// Timeouts are fixed at the defaults and cannot be configured.
        /// </summary>
        public override TimeoutSettings TimeoutSettings => TimeoutSettings.DefaultTimeouts;

        public override bool AutoStart
        {
            get => true;
            // AutoStart is always true, and any assignment is ignored.
            set { }
        }

        public override Uri ControllerUrl
        {
            get
            {
                var url = _keyChain.GetCustomValue(ControllerUrlKey);
                if (string.IsNullOrEmpty(url))
                {
                    return null; 
                }
                if (Uri.IsWellFormedUriString(url, UriKind.Absolute))
                {
                    return new Uri(url);
                }
                return new Uri("https://" + url);
            }
            set
            {
                // A null value is stored as an empty string, which the getter returns as null.
                var url = "";
                if (value != null)
                {
                    url = value.ToString();
                }
                _keyChain.StoreCustomValue(ControllerUrlKey, url);
            }
        }

        public override List<string> DefaultProfiles => null;

        public string PreferredAuthenticationCertificateName
        {
            get => _keyChain.GetCustomValue(AuthenticationCertificateKey);
            set => _keyChain.StoreCustomValue(AuthenticationCertificateKey, value);
        }

        public bool UseLocalComputerCertificateStore
        {
            get => _secureStorage.UseLocalComputerCertificateStore;
            set => _secureStorage.UseLocalComputerCertificateStore = value; 
        }
        #endregion

        #region IConfiguratorManager

        /// <summary>
        /// All IConfiguratorManager credential calls use the empty profile id, which is the
        /// service's single slot.
        /// </summary>
        public void StoreCredentials(Credentials credentials)
        {
            _secureStorage.StoreCredentials(credentials, string.Empty);  
        }
        
        public string StoreAuthenticationCert(string authenticationCertificatePath, string authenticationCertificatePassword)
        {
            return _secureStorage.StoreAuthenticationCertificate(File.ReadAllBytes(authenticationCertificatePath), authenticationCertificatePassword);
        }

        public void RemoveProfiles()
        {
            var profileIds = _secureStorage.FetchProfileIds();
            // Every id returned by FetchProfileIds is removed one at a time.
            profileIds.ForEach(id =>
            {
                _secureStorage.RemoveProfile(id);
            });
        }

        public void RemoveControllerUrl()
        {
            _keyChain.RemoveCustomValue(ControllerUrlKey);
        }

        public void RemoveCredentials()
        {
            _secureStorage.RemoveCredentials(string.Empty);
        }

        public void RemoveCaCert(string controllerUrl)
        {
            _secureStorage.RemoveCaCertificate(controllerUrl);
        }

        public void RemoveAuthenticationCertificateName()
        {
            _keyChain.RemoveCustomValue(AuthenticationCertificateKey);
        }

        public Credentials GetCredentials()
        {
            return _secureStorage.FetchCredentials(string.Empty);
        }

        public SecureCertificate GetAuthenticationCert()
        {
            var certificates = _secureStorage.FetchAuthenticationCertificates();
            // Matching is by certificate simple name, not thumbprint. If several match, the first
            // is returned, and null is returned if none match.
            return certificates.Find(certificate => certificate.Name == PreferredAuthenticationCertificateName);
        }

        public List<SecureCertificate> GetLocalComputerCertificates()
        {
            // This always reads the local computer store, whatever the stored preference is.
            return _secureStorage.FetchAuthenticationCertificates(true);
        }

        public void ReloadConfiguration()
        {
        }

        #endregion

        public override string DisplayName => "HeadlessUser";
        public override bool HasUserApproval => true;
        public override string ScriptsPath => Path.Combine(ProgramPaths.GetProgramDataPath("Evsatix"), "Scripts");
    }
}
