using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Provider
{
    /// <summary>
    /// Holds the CA and personal VPN certificates in memory, raising an event on every assignment
    /// so listeners can rebuild config.
    /// </summary>
    public class CertificateProvider : ICertificateProvider
    {
        #region private readonly instance variables

        private readonly ISecureStorage _secureStorage;
        private readonly ITokenProvider _tokenProvider;
        private readonly ISslProvider _sslProvider;

        #endregion

        #region instance variables

        private string _caCertificate;
        private string _vpnCertificate;

        #endregion

        #region events

        public event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
        public event CaCertificateInfoUpdated OnCaCertificateUpdated;

        #endregion

        public string CaCertificate
        {
            get => _caCertificate;
            // The event fires on every set, even when the value is unchanged or null.
            set { _caCertificate = value; OnCaCertificateUpdated?.Invoke(); }
        }

        public CertificationForceUpdate CertificationForceUpdate
        {
            get;
            set;
        }

        public string VpnCertificate
        {
            get => _vpnCertificate;
            private set { _vpnCertificate = value; OnVpnCertificateUpdated?.Invoke(); }
        }

        public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider)
            : this(secureStorage, tokenProvider, new SslProvider())
        {

        }

        public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider, ISslProvider sslProvider)
        {
            _secureStorage = secureStorage;
            _tokenProvider = tokenProvider;
            _sslProvider = sslProvider;
        }

        /// <summary>
        /// Returns the certificate only when it came from the controller; a stored hit returns
        /// null, which signals there is nothing new to persist.
        /// </summary>
        public string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage)
        {
            // Storage is keyed by controller host only, so different ports or schemes on one host
            // share a CA certificate.
            string storedCertificate = storage.FetchCaCertificate(controllerUrl.Url.Host);
            if (!string.IsNullOrEmpty(storedCertificate))
            {
                Log.Info($"CA certificate found in the storage for '{controllerUrl.Url.Host}'.");
                CaCertificate = storedCertificate;
                return null;
            }

            Log.Info("No CA certificate found in storage. Retrieving from controller.");
            CaCertificate = fetcher.GetCaCertificate(controllerUrl);
            return CaCertificate;
        }

        /// <summary>
        /// A missing next CA certificate is an expected case and is only logged; any other failure
        /// propagates to the caller.
        /// </summary>
        public void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ClaimsToken token)
        {
            try
            {
                Log.Info("Checking next CA certificate.");
                var nextCaCertificate = fetcher.GetNextCaCertificate(token);
                Log.Info("Received a next CA certificate. Storing it.");
                // Saved into the instance storage, not a storage passed by the caller as in the
                // other retrieval methods.
                _secureStorage.StoreNextCaCertificate(controllerUrl.Url.Host, nextCaCertificate);

            }
            catch (HttpNotFoundException)
            {
                Log.Info("No next CA certificate in the system.");
            }
        }

        public void CleanLoginTokens()
        {
            // Clearing raises the VPN certificate event, which makes listeners rebuild their
            // config without a client certificate.
            VpnCertificate = null;
        }

        public SpaConfig GetSpa(EntitlementToken entitlementToken)
        {
            var spaConfig = new SpaConfig();
            // Without an SPA key the config is returned empty; the key name falls back to the site
            // id when no name is given.
            if (entitlementToken.SiteInfo.SpaKey != null)
            {
                spaConfig.Name = entitlementToken.SiteInfo.SpaKeyName ?? entitlementToken.SiteInfo.Id;
                spaConfig.Key = entitlementToken.SiteInfo.SpaKey;
            }
            return spaConfig;
        }

        /// <summary>
        /// The stored certificate is reused unless a VPN certificate update was forced; otherwise a
        /// new key pair is generated and signed by the controller.
        /// </summary>
        public bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ClaimsToken token, ISecureStorage storage, string storageName)
        {
            string distinguishedName = token.Info.DistinguishedName;

            // Assigning here already raises the update event, even when the value is about to be
            // replaced.
            VpnCertificate = storage.FetchClientCertificate(storageName);
            if (!string.IsNullOrEmpty(VpnCertificate) && CertificationForceUpdate != CertificationForceUpdate.VpnCert)
            {
                Log.Info($"VPN certificate found in secure storage for '{distinguishedName}'.");
                return true;
            }
            Log.Info(VpnCertificate == null
                ? $"No VPN certificate found in secure storage for '{distinguishedName}'. Generating a new key-pair."
                : $"VPN certificate needs to be updated for '{distinguishedName}'. Generating a new key-pair.");

            var rsaKeyPair = _sslProvider.GenerateKeyPair();

            Log.Info($"A new key-pair for VPN certificate is generated. Requesting for controller to create a certificate out of it.");

            string vpnCertificateIntermediate;
            if (!SignVpnCertificate(rsaKeyPair.PublicKey, out vpnCertificateIntermediate, fetcher, token))
            {
                Log.Error($"VPN certificate signing for '{distinguishedName}' has failed.");
                return false;
            }
            Log.Info($"New VPN certificate for '{distinguishedName}' is retrieved from controller.");
            Log.Debug(vpnCertificateIntermediate);

            // The force flag is cleared only after signing succeeds, so a failed attempt retries
            // on the next call.
            CertificationForceUpdate = CertificationForceUpdate.NoUpdate;

            Log.Info($"VPN certificate retrieved for {distinguishedName}.");

            // The certificate is assigned before it is stored, so listeners see it even if storing
            // then fails.
            VpnCertificate = _sslProvider.CreateCertificate(rsaKeyPair, vpnCertificateIntermediate);
            _secureStorage.StoreClientCertificate(storageName, VpnCertificate);
            return true;
        }

        private static bool SignVpnCertificate(string rsaPublicKey, out string vpnCertificate, IVpnCertificateFetcher fetcher, ClaimsToken token)
        {
            vpnCertificate = fetcher.SignVpnCertificate(token, rsaPublicKey);
            return vpnCertificate != null;
        }

        public void RemoveClientCertificate(ControllerUrl controllerUrl)
        {
            // Without a claims token the storage name cannot be built, so nothing is removed.
            if (_tokenProvider.ClaimsToken == null)
            {
                return;
            }

            var storageName = ControllerCertificate.CreateCertificateStorageName(controllerUrl, _tokenProvider.ClaimsToken.Info.DistinguishedName);
            _secureStorage.RemoveClientCertificate(storageName);
        }
    }
}
