using System;
using System.Collections.Generic;
using System.IO;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Factory;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Holds the fetcher of the current controller. Initialize opens it for a URL and the CA the
    /// server certificate must chain to; GetCaCertificate works before any CA is known. Calls made
    /// before Initialize throw an IOException.
    /// </summary>
    public class ControllerCoreApi : ICaCertificateFetcher, IVpnCertificateFetcher
    {
        private readonly int _connectionTimeout;
        private readonly ControllerFetcherFactory _fetcherFactory = new ControllerFetcherFactory();
        private IControllerFetcher _fetcher;

        public ControllerCoreApi(int connectionTimeout)
        {
            _connectionTimeout = connectionTimeout;
        }

        public bool IsInitialized => _fetcher != null;

        public string OverrideSrcIp { get; set; }

        public ControllerUrl ControllerUrl { get; private set; }

        private IControllerFetcher Fetcher => _fetcher ?? throw new IOException(DisplayMessages.ControllerConnectionError);

        public void CleanUp()
        {
            _fetcher?.Dispose();
            _fetcher = null;
            ControllerUrl = null;
        }

        public void Initialize(ControllerUrl controllerUrl, string caCertificate)
        {
            ReinitializeFetcher(controllerUrl, ControllerFetcherFactory.SupportedApi, caCertificate);
        }

        /// <summary>
        /// The previous fetcher is dropped first, so a failure (CertificateInvalidException,
        /// IOException, ApiVersionIncompatibleException) leaves the API uninitialized.
        /// </summary>
        public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion, string caCertificate)
        {
            CleanUp();
            _fetcher = _fetcherFactory.CreateControllerFetcher(apiVersion, controllerUrl, OverrideSrcIp, caCertificate, _connectionTimeout);
            ControllerUrl = controllerUrl;
        }

        /// <summary>
        /// Uses a fetcher of its own that takes any server certificate: the caller checks the
        /// returned CA against the fingerprint of the setup URL.
        /// </summary>
        public string GetCaCertificate(ControllerUrl controllerUrl)
        {
            using (var fetcher = _fetcherFactory.CreateControllerFetcher(ControllerFetcherFactory.SupportedApi, controllerUrl, OverrideSrcIp, null, _connectionTimeout))
            {
                return fetcher.GetCaCertificate();
            }
        }

        public string GetNextCaCertificate(ClaimsToken claimsToken) => Fetcher.GetNextCaCertificate(claimsToken);

        public string SignVpnCertificate(ClaimsToken claimsToken, string publicKey) => Fetcher.SignVpnCertificate(claimsToken, publicKey);

        public ProviderNameObject GetIdentityProviderByName(string name) => Fetcher.GetProviderByName(name);

        public ProviderNameObject GetIdentityProviderById(Guid id) => Fetcher.GetProviderById(id);

        public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload) =>
            Fetcher.DownloadScripts(claimsToken, scriptsToDownload);

        public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie) =>
            Fetcher.GetClaimsToken(provider, deviceInfo, claimsToken, onBoardingCookie);

        public AuthorizationData Authorize(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken) =>
            Fetcher.Authorize(claimsToken, untrustedClaimsToken);

        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password) =>
            Fetcher.InitializeOtpSeed(claimsToken, providerId, password);

        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo) =>
            Fetcher.InitializeOnBoardingOtpSeed(provider, deviceInfo);

        public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken claimsToken, DeviceInfo deviceInfo, string otp, string state, int extraTimeout) =>
            Fetcher.OnBoardWithOtp(provider, claimsToken, deviceInfo, otp, state, extraTimeout);

        public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info) =>
            Fetcher.GetOtpAuthenticationClaimsToken(claimsToken, info);

        public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info) =>
            Fetcher.GetEnterPasswordClaimsToken(claimsToken, info);

        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken) => Fetcher.RefreshClaimsToken(claimsToken);
    }
}
