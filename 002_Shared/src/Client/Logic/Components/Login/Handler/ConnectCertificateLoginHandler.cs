using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Signs in with a local or smart-card certificate, with optional PIN caching, and moves on to
    /// OTP enrollment when the server asks for it.
    /// </summary>
    public class ConnectCertificateLoginHandler : ConnectLoginHandler<CertificateLoginAction>
    {
        private readonly CertificateProvider _provider;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly CertificateProvider _certificateProvider;
        private readonly List<CertificatePrioritiesContract> _certificatePriorities;
        private List<SecureCertificate> _certificates = new List<SecureCertificate>();

        public ConnectCertificateLoginHandler(ISessionSettingsProvider sessionSettingsProvider, StatusProvider statusProvider, IControllerLoginApi loginApi, CertificateProvider provider, ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData, CertificateProvider certificateProvider) :
            base(sessionSettingsProvider, statusProvider, loginApi, loginData, new CertificateAuthenticationDisplayMessages())
        {
            _provider = provider;
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
            _certificateProvider = certificateProvider;
            _certificatePriorities = _certificateProvider.CertificatePriorities;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // A service installation always attempts auto login; otherwise both the caller's flag
            // and AutoSaml must be set.
            return _settingsManager.IsService || (allowAutoLogin && AppSettings.AutoSaml);
        }

        protected override void HandleCancel(CertificateLoginAction action)
        {
            // Do nothing
        }

        protected override void DefaultActionData(CertificateLoginAction action)
        {
            // Priorities fetched at construction are used when present; only when they are null
            // are they downloaded.
            var certificatePriorities = _certificatePriorities ?? GetCertificatePriorities();
            _certificates = GetCertificates(certificatePriorities, out var error);
            action.Certificates = _certificates;

            // Preselects the certificate that was used last, matched by Id; without a match it
            // stays null and a default is chosen below.
            var selectedCertificate = _certificates.Find(cert => cert.Id == _provider.SecureCertificate?.Id);
            action.SelectedCertificate = selectedCertificate;
            _certificateProvider.SecureCertificate = selectedCertificate;

            if (_settingsManager.PinCaching)
            {
                action.UsePinCaching = true;
                // The cached PIN is read from the certificate that was actually matched; with no
                // match the PIN is null.
                action.Pin = _certificateProvider.SecureCertificate?.FetchCertificatePin();
            }

            if (selectedCertificate == null)
            {
                action.SelectedCertificate = FindDefaultCertificate(_certificates, certificatePriorities);
            }
        }

        /// <summary>
        /// Picks in this order: the preferred name (prioritized first), then the first prioritized,
        /// then any smart-card reader certificate, then the first one listed. Returns null when the
        /// list is empty.
        /// </summary>
        private SecureCertificate FindDefaultCertificate(List<SecureCertificate> secureCertificates, IReadOnlyCollection<CertificatePrioritiesContract> certificatePriorities)
        {
            SecureCertificate secureCertificate = null;

            var preferredCertificate = _settingsManager.PreferredAuthenticationCertificateName;
            if (!string.IsNullOrEmpty(preferredCertificate))
            {
                var namedCertificates = secureCertificates.Where(cert => string.Equals(cert.Name, preferredCertificate, StringComparison.CurrentCultureIgnoreCase)).ToList();
                secureCertificate = namedCertificates.GetFirstPrioritizedCertificate(certificatePriorities) ?? namedCertificates.FirstOrDefault();
            }

            if (secureCertificate == null)
            {
                secureCertificate = secureCertificates.GetFirstPrioritizedCertificate(certificatePriorities);
            }

            if (secureCertificate == null)
            {
                secureCertificate = secureCertificates.Find(cert => cert.Purpose == SecureCertificatePurpose.SmartCardReader);
            }

            if (secureCertificate == null)
            {
                // Use first available certificate
                secureCertificate = secureCertificates.FirstOrDefault();
            }

            return secureCertificate;
        }

        protected override void HandleInput(CertificateLoginAction action)
        {
            // A refresh reloads the certificates and priorities and shows the form again without
            // attempting login; the selection is kept if it still exists.
            if (action.Refresh)
            {
                action.Refresh = false;
                var certificatePriorities = this.GetCertificatePriorities();
                _certificates = GetCertificates(certificatePriorities, out var error);

                if (!_certificates.Exists(cert => action.SelectedCertificate?.Id == cert.Id))
                {
                    action.SelectedCertificate = this.FindDefaultCertificate(_certificates, certificatePriorities);
                }

                action.Certificates = _certificates;

                RequestNewInput(action);
                return;
            }

            // Stored before the null check, so a missing selection also clears the provider's
            // certificate.
            _provider.SecureCertificate = action.SelectedCertificate;
            if (_provider.SecureCertificate == null)
            {
                Log.Info("No authentication certificate found.");
            
                action.Pin = null;
                action.ErrorMessage = new ErrorMessage("No authentication certificate found.");
                RequestNewInput(action);
                return;
            }

            if (action.CleanPin)
            {
                _certificateProvider.SecureCertificate?.RemoveCertificatePin();
            }
            action.UsePinCaching = _settingsManager.PinCaching;
            // Without PIN caching the PIN dialog is never kept open.
            if (!action.UsePinCaching && action.ShowPinUi)
            {
                action.ShowPinUi = false;
            }

            SmartCardProperties smartCardProperties;
            try
            {
                smartCardProperties = _certificateProvider.GetSmartCardProperties();
            }
            catch (CryptographicException e)
            {
                action.Pin = null;
                action.ErrorMessage = new ErrorMessage(e.Message);
                RequestNewInput(action);
                return;
            }

            // The PIN is collected here when it is cached or when the card has no hardware PIN
            // entry; otherwise signing prompts on the reader.
            if (action.UsePinCaching || !smartCardProperties.HardwarePin)
            {
                var cardRequiresPin = smartCardProperties.PinRequired;

                if (action.CancelPinUi)
                {
                    action.Pin = null;
                    action.ShowPinUi = false;
                    action.CancelPinUi = false;

                    RequestNewInput(action);
                    return;
                }
                
                // Only the first time a PIN is needed is the dialog opened and input requested;
                // the next round signs with the entered PIN.
                if (cardRequiresPin && action.Pin == null && !action.CancelPinUi && !action.ShowPinUi)
                {
                    action.ShowPinUi = true;
                    RequestNewInput(action);
                    return;
                }
            }

            // Cleared first so a failed signing attempt cannot leave older signed data in place.
            _certificateProvider.SignedData = null;
            try
            {
                _certificateProvider.SignedData = _certificateProvider.CreateSignedData(action.Pin);
            }
            catch (CryptographicException e)
            {
                Log.Warn("Failed to sign data using certificate.");

                // A signing failure removes the cached PIN, so a wrong cached PIN is not retried
                // automatically.
                CleanSettings();

                action.ErrorMessage = new ErrorMessage(e.Message);
                action.Pin = null;

                RequestNewInput(action);
                return;
            }

            // A null result with no exception asks for input again with the PIN cleared.
            if (_certificateProvider.SignedData == null)
            {
                action.Pin = null;
                RequestNewInput(action);
                return;
            }

            try
            {
                Login();
                // Signed data is cleared after use so it is never reused for a later login.
                _certificateProvider.SignedData = null;

                StoreSettings(action);
                CleanUp(action);
                Finish(LoginState.LoggingIn);
            }
            catch (OnBoardingOtpException e)
            {
                // The settings and PIN are stored before enrollment, because the first factor
                // already succeeded.
                StoreSettings(action);
                LoginData.OnBoardingOtpMessage = e.OtpMessage;
                AppSettings.Setup.UpdateIdentityProvider(_provider);
                try
                {
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                    CleanUp(action);
                    Finish(LoginState.OnBoardingOtp);
                }
                catch (ErrorMessageException ex)
                {
                    _certificateProvider.SignedData = null;
                    action.Pin = null;
                    action.ErrorMessage = ex.ErrorMessage;

                    RequestNewInput(action);
                }
            }
            catch (ErrorMessageException e)
            {
                _certificateProvider.SignedData = null;
                action.Pin = null;
                action.ErrorMessage = e.ErrorMessage;

                RequestNewInput(action);
            }
        }

        private List<CertificatePrioritiesContract> GetCertificatePriorities()
        {
            try
            {
                var providerDetails = FetchProviderDetails();
                return providerDetails?.CertificatePriorities ?? new List<CertificatePrioritiesContract>();
            }
            catch (Exception e)
            {
                Log.Warn("Failed to download additional certificate provider details: '" + e.Message + "'");
            }

            return new List<CertificatePrioritiesContract>();
        }

        private List<SecureCertificate> GetCertificates(List<CertificatePrioritiesContract> certificatePriorities, out ErrorMessage error)
        {
            error = null;
            var certificates = new List<SecureCertificate>();
            try
            {
                certificates = _secureStorage.FetchAuthenticationCertificates().SortCertificates(certificatePriorities);
            }
            catch (DllNotFoundException)
            {
                error = new ErrorMessage(DisplayMessages.CertificateLibraryError);
                return certificates;
            }
            catch (NotImplementedException)
            {
                error = new ErrorMessage(DisplayMessages.CertificateNotSupported);
                return certificates;
            }

            return certificates;
        }

        /// <summary>
        /// A service does not update the stored provider setup; the PIN is cached only when caching
        /// is on and a PIN was entered.
        /// </summary>
        private void StoreSettings(CertificateLoginAction action)
        {
            if (!_settingsManager.IsService)
            {
                AppSettings.Setup.UpdateIdentityProvider(_provider);
            }

            if (action.UsePinCaching && action.Pin != null)
            {
                _certificateProvider.SecureCertificate.StoreCertificatePin(action.Pin);
            }
        }

        protected override void CleanUp(CertificateLoginAction action)
        {
            // The PIN is disposed once login finishes, so it must not be read again after CleanUp.
            action.Pin?.Dispose();
        }

        private void CleanSettings()
        {
            _certificateProvider.SecureCertificate.RemoveCertificatePin();
        }

        protected override void RemoveErrorMessages(CertificateLoginAction action)
        {
            // We don't remove any error messages.
        }
    }
}
