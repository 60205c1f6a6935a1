using System;
using System.IO;
using System.Security.Cryptography;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;
using Log = Shared.Debug.Log;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Login controller through http controller api.
    /// </summary>
    public class ControllerLoginApi : IControllerLoginApi
    {
        #region Members

        public readonly ITokenProvider TokenProvider;

        private ControllerUrl _controllerUrl;

        private IdentityProvider _identityProvider;

        private readonly ControllerApi _controllerApi;

        private readonly ICertificateProvider _certificateProvider;

        private readonly ISecureStorage _secureStorage;

        #endregion Members

        #region Constructors

        public ControllerLoginApi(ControllerApi controllerApi, ICertificateProvider certificateProvider, ISecureStorage secureStorage, ITokenProvider tokenProvider)
        {
            _controllerApi = controllerApi;
            _certificateProvider = certificateProvider;
            _secureStorage = secureStorage;
            TokenProvider = tokenProvider;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Drops claims and entitlement data and the certificate provider's login tokens, so a
        /// failed or abandoned login leaves no half-built session behind.
        /// </summary>
        private void CleanLoginTokens()
        {
            TokenProvider.ClaimsToken = null;
            TokenProvider.AuthorizationData = null;
            _certificateProvider.CleanLoginTokens();
        }

        /// <summary>
        /// Guards every entry point. The URL is always required; checkAll also requires the
        /// identity provider from InitializeController, so claims-dependent calls fail early with
        /// InvalidOperationException.
        /// </summary>
        private void IsOperationValid(bool checkAll = false)
        {
            if (_controllerUrl == null)
            {
                Log.Error("Login called without Controller URL.");
                throw new InvalidOperationException();
            }
            if (!checkAll)
            {
                return;
            }
            if (_identityProvider == null)
            {
                Log.Error("Login called without Identity Provider.");
                throw new InvalidOperationException();
            }
        }

        #endregion Methods

        #region IControllerLoginApi implementation

        /// <summary>
        /// True only after InitializeController has set both URL and provider and the core API has
        /// been initialized; CleanUp makes it false again.
        /// </summary>
        public bool IsControllerInitialized()
        {
            return _controllerUrl != null
                   && _identityProvider != null
                   && _controllerApi.IsInitialized;
        }

        /// <summary>
        /// Order matters: the controller is set and its CA fetched before the fingerprint check,
        /// and the provider is stored only after both succeed, so a failed check leaves
        /// _identityProvider unchanged.
        /// </summary>
        public void InitializeController(
            ControllerUrl controllerUrl,
            string caFingerprint,
            string identityProviderName,
            out IdentityProvider identityProvider,
            out string newCertificate)
        {
            SetNewController(controllerUrl, out newCertificate);

            // A null certificate means the stored CA was used, so there is nothing new to compare
            // against the fingerprint.
            if (newCertificate != null)
            {
                // A freshly retrieved CA with no expected fingerprint cannot be verified, so it is
                // rejected rather than accepted blindly.
                if (string.IsNullOrEmpty(caFingerprint))
                {
                    Log.Warn("No certificate found for the controller. Maybe it's removed from keychain or the keychain is not functional.");
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }

                var caHash = newCertificate.GetSha2ThumbprintLower();
                // Both sides are lowercase SHA-2 thumbprints; a fingerprint given in uppercase
                // would never match.
                if (caHash != caFingerprint)
                {
                    Log.Info($"CA fingerprint does not match the one from the URL. URL: {caFingerprint}, Controller: {caHash}\nFull Certificate: {newCertificate}");
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }
                Log.Info("CA fingerprint verified.");
            }

            identityProvider = FetchIdentityProvider(identityProviderName);
            Log.Info($"Identity Provider {identityProviderName} found.");

            _identityProvider = identityProvider;
        }

        /// <summary>
        /// _controllerUrl is assigned before any network call, so it stays set even when this
        /// method throws.
        /// </summary>
        private void SetNewController(ControllerUrl controllerUrl, out string newCertificate)
        {
            _controllerUrl = controllerUrl;

            Log.Debug($"HostInfo '{controllerUrl}'");

            try
            {
                // Retrieve latest CA certificate or verify  using the CA certificate from KeyChain (I.E: Retrieved from URL)
                newCertificate = _certificateProvider.RetrieveCaCertificate(controllerUrl, _controllerApi.CoreApi, _secureStorage);

                try
                {
                    // Falls back to the stored CA when no new certificate came back.
                    _controllerApi.CoreApi.Initialize(controllerUrl, newCertificate ?? _certificateProvider.CaCertificate);
                }
                catch (CertificateInvalidException)
                {
                    // The rejected certificate must not be reported to the caller as new, or it
                    // would be checked against the fingerprint and stored.
                    newCertificate = null;

                    // Check for the next possible CA certificate
                    if (!_controllerApi.MigrateNextCaCertificate(controllerUrl))
                    {
                        throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                    }
                }
            }
            catch (ApiVersionIncompatibleException e)
            {
                newCertificate = null;
                Log.Error($"Incompatible API version with controller '{controllerUrl}'. Details: {e.Message}]");
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException e)
            {
                Log.Error($"SSL certificate of controller '{controllerUrl}' was not accepted even with the next CA. Details: {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
            }
            catch (HttpException e)
            {
                // Status below 500 means the host answered but refused the request, taken as not
                // being a controller; 500 and above is a server fault.
                if (e.StatusCode < 500)
                {
                    Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {e.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }
                else
                {
                    Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval." + $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                    throw new ErrorMessageException(DisplayMessages.InternalError);
                }
            }
            catch (IOException e)
            {
                Log.Error($"First connection to controller '{controllerUrl}' has failed. Details: {e.Message}");
                // The IO message is shown to the user as is.
                throw new ErrorMessageException(e.Message);
            }
        }

        private IdentityProvider FetchIdentityProvider(string identityProviderName)
        {
            try
            {
                // Fetch providers from api call
                var providerNameObject = _controllerApi.FetchIdentityProviderByName(identityProviderName);

                // A missing provider name is a user-facing error, not an HTTP failure.
                if (providerNameObject == null)
                {
                    Log.Info($"Identity Provider {identityProviderName} could not be found.");
                    throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
                }

                return IdentityProvider.CreateDefaultProviderFromContract(providerNameObject);
            }
            catch (HttpException e)
            {
                if (e.StatusCode < 500)
                {
                    Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {e.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }
                else
                {
                    Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval." + $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                    throw new ErrorMessageException(DisplayMessages.InternalError);
                }
            }
        }

        /// <summary>
        /// Claims, entitlement and VPN tokens are fetched in this order, each step relying on the
        /// previous one; any failure wipes all login tokens before the error propagates.
        /// </summary>
        public void Login(LoginData loginData, AuthenticationDisplayMessages displayMessages)
        {
            IsOperationValid();

            // Replaces the provider from InitializeController with the one chosen for this login,
            // so the later checkAll guards pass.
            _identityProvider = loginData.IdentityProvider;

            Log.Info($"Logging in using '{_identityProvider.Name}'.");

            try // To login using claim and entitlement tokens
            {
                // Login
                LoginController(loginData, displayMessages);

                // Retrieve entitlement token
                RetrieveEntitlementToken(loginData);

                // Update VPN certificate
                UpdateVpnToken();

                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (NoEntitlementException)
            {
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
            }
            catch (ErrorMessageException) // Any raised error or cancellation
            {
                Log.Debug("Failed to login.");
                CleanLoginTokens();
                throw;
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (OnBoardingOtpException)
            {
                Log.Info("Two factor authentication required for on-boarding.");
                CleanLoginTokens();
                throw;
            }
            catch (CertificateInvalidException e)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
                CleanLoginTokens();
                throw new ErrorMessageException(e.Message);
            }
        }

        /// <summary>
        /// Assumes LoginController already failed with OnBoardingOtpException; validating the code
        /// replaces the claims step. Unlike Login, failures here leave tokens in place.
        /// </summary>
        public void LoginWithOnBoardingOtp(LoginData loginData, string otp, ref bool canceled)
        {
            IsOperationValid(true);

            try // To validate on-boarding otp token and login
            {
                // Validate on-boarding otp token
                _controllerApi.ValidateOnBoardingOtp(_identityProvider, loginData.OnBoardingOtpSeed, otp, ref canceled);

                // Retrieve entitlement token
                RetrieveEntitlementToken(loginData);

                // Update VPN certificate
                UpdateVpnToken();

                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (NoEntitlementException)
            {
                // With external provider, exception is never thrown unless premature session expiration
                if (loginData.IdentityProvider is SamlProvider)
                {
                    throw;
                }
                throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException e)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
        }

        public ProviderNameObject GetProviderDetails(string providerName)
        {
            Log.Info($"Fetching provider details for '{providerName}'.");
            return _controllerApi.FetchProviderDetails(providerName);
        }

        private void LoginController(LoginData loginData, AuthenticationDisplayMessages authenticationDisplayMessage)
        {
            Log.Info("Authenticating for the first time. " + loginData.IdentityProvider.Name);

            // Clears stale certificate-provider tokens so a fresh claims request does not reuse a
            // previous session.
            _certificateProvider.CleanLoginTokens();

            try
            {
                var data = _controllerApi.UpdateClaimsToken(loginData.IdentityProvider);

                if (data.PasswordWarning != null)
                {
                    loginData.Consumables.Add(new PasswordWarningConsumable(data.PasswordWarning.Message, data.PasswordWarning.Expires));
                }
            }
            catch (CertificateInvalidException)
            {
                // Check for the next possible CA certificate and retry
                // if operation could not complete we return to initial screen
                if (!_controllerApi.MigrateNextCaCertificate(_controllerUrl))
                {
                    throw;
                }

                _controllerApi.UpdateClaimsToken(loginData.IdentityProvider);
            }
            catch (HttpSeeOtherException) // With external provider
            {
                // Want to propagate this exception upwards the stack
                throw;
            }
            catch (HttpNotAcceptableException e)
            {
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' during login has failed. Reason: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpUnauthorizedException)
            {
                Log.Warn(authenticationDisplayMessage.AuthenticationFailed);
                throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed);
            }
            catch (HttpPreconditionFailedException e)
            {
                var contract = e.Body.ToObject<OnBoardingRestErrorContract>();
                if (contract.OtpRequired)
                {
                    throw new OnBoardingOtpException
                        {
                            OtpMessage = contract.OtpMessage,
                            Username = contract.Username
                        };
                }

                Log.Warn($"On-boarding failed on the controller '{_controllerUrl}'. " + contract.Message);
                throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError);
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller '{_controllerUrl}' during login has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (CryptographicException e)
            {
                throw new ErrorMessageException(e.Message);
            }
            catch (ArgumentException e)
            {
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + e.Message + ")");
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        private void RetrieveEntitlementToken(LoginData loginData)
        {
            IsOperationValid(true);

            try
            {
                Log.Info("Getting entitlement tokens for the first time.");
                var authorizationData = _controllerApi.UpdateEntitlementTokens();

                // If tokens were retrieved
                if (authorizationData.Tokens.Count > 0)
                {
                    Log.Debug("Successfully retrieved entitlement token(s) during login.");
                    // Parse MOTD
                    ParseMotd(loginData, authorizationData);
                }
                else
                {
                    Log.Info("No entitlement token could be retrieved during login.");
                    throw new NoEntitlementException();
                }
            }
            catch (IOException e)
            {
                Log.Error($"Retrieving new entitlement token from '{_controllerUrl}' during login has failed." + " Reason: " + e.Message);
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpLicenseException)
            {
                Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'.");
                throw new ErrorMessageException(DisplayMessages.LicenseError);
            }
            catch (HttpException e)
            {
                Log.Error($"Retrieving entitlement token from controller '{_controllerUrl}' during login has been rejected." + $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        private void ParseMotd(LoginData loginData, AuthorizationData authorizationData)
        {
            if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
            {
                loginData.Consumables.Add(MotdConsumable.GetFullScreen(authorizationData.MessageOfTheDay));
            }
        }

        private void UpdateVpnToken()
        {
            IsOperationValid(true);

            try
            {
                Log.Info("Updating vpn certificate.");
                // A false return without an exception still fails the whole login.
                if (_controllerApi.UpdateVpnCertificate(_controllerUrl))
                {
                    Log.Debug("Successfully retrieved vpn certificate during login.");
                    return;
                }
                Log.Info("Vpn certificate could not be retrieved during login.");
                throw new ErrorMessageException(DisplayMessages.LoginFailed);
            }
            catch (IOException e)
            {
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has failed." + " Reason: " + e.Message);
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has been rejected." + $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
        }

        public IOtpSeed InitializeOnBoardingOtpSeed()
        {
            return _controllerApi.InitializeOnBoardingOtpSeed(_identityProvider);
        }

        /// <summary>
        /// Clears tokens and both fields, so IsControllerInitialized and IsOperationValid fail
        /// until InitializeController runs again.
        /// </summary>
        public void CleanUp()
        {
            CleanLoginTokens();
            _controllerUrl = null;
            _identityProvider = null;
            _controllerApi.CleanUp();
        }

        #endregion IControllerLoginApi implementation
    }
}
