using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using Shared.Debug;
using Shared.Client.App.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Utility;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Client-side facade over ControllerCoreApi: runs sign-in, on-boarding cookie storage, OTP and
    /// password checks, entitlement and VPN certificate retrieval, and periodic device claim
    /// updates. A rejected CA certificate makes the on-boarding OTP calls try the next stored CA
    /// once before giving up.
    /// </summary>
    public class ControllerApi : IRemedyActionHandler
    {
        private readonly ISecureStorage _secureStorage;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly IUntrustedClaimsHandler _untrustedClaimsHandler;
        private readonly DeviceInfo _deviceInfo;
        private readonly UpdateScheduler _scheduler;

        private ISiteStatusProvider _siteStatusProvider;

        private List<OnDemandClaimContract> _onDemandClaims;
        private List<DeviceScriptChecksumContract> _deviceScriptChecksums;
        public bool IsInitialized => CoreApi.IsInitialized;
        public ControllerCoreApi CoreApi { get; }
        public int InactivityTimeoutMinutes { get; private set; }

        public ControllerApi(
            ISecureStorage secureStorage,
            ICertificateProvider certificateProvider,
            ITokenProvider tokenProvider,
            IUntrustedClaimsHandler untrustedClaimsHandler,
            DeviceInfo deviceInfo,
            int connectionTimeout,
            int deviceClaimUpdateInterval)
        {
            CoreApi = new ControllerCoreApi(connectionTimeout);
            _secureStorage = secureStorage;
            _certificateProvider = certificateProvider;
            _tokenProvider = tokenProvider;
            _untrustedClaimsHandler = untrustedClaimsHandler;
            _deviceInfo = deviceInfo;
            _scheduler = new UpdateScheduler(deviceClaimUpdateInterval, initialDelay: true);
            _scheduler.OnTriggered += StartScheduledDeviceClaimUpdate;

            _tokenProvider.OnOverrideSrcUpdated += () => CoreApi.OverrideSrcIp = _tokenProvider.OverrideSrcIp;
            CoreApi.OverrideSrcIp = _tokenProvider.OverrideSrcIp;
        }

        public void CleanUp()
        {
            CoreApi.CleanUp();
            _untrustedClaimsHandler.CleanUp();
            _scheduler.Reset();
            _siteStatusProvider = null;
        }

        public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion) =>
            CoreApi.ReinitializeFetcher(controllerUrl, apiVersion, _certificateProvider.CaCertificate);

        public void SetStatusProvider(ISiteStatusProvider siteStatusProvider)
        {
            _siteStatusProvider = siteStatusProvider;
        }

        public ProviderNameObject FetchIdentityProviderByName(string name) => CoreApi.GetIdentityProviderByName(name);

        public ProviderNameObject FetchIdentityProviderById(Guid id) => CoreApi.GetIdentityProviderById(id);

        public ProviderNameObject FetchProviderDetails(string providerName) => CoreApi.GetIdentityProviderByName(providerName);

        /// <summary>
        /// Stores the claim lists so later scheduled runs reuse them, and restarts the schedule
        /// before the immediate run so the next timed update counts from now.
        /// </summary>
        private void RunDeviceClaimsUpdate(
            List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            _onDemandClaims = onDemandClaims;
            _deviceScriptChecksums = deviceScriptChecksums;
            _scheduler.ScheduleNewUpdate();
            _untrustedClaimsHandler.StartDeviceClaimsUpdate(onDemandClaims, deviceScriptChecksums, downloadFunction);
        }

        /// <summary>
        /// Scheduled updates are skipped, and the schedule reset, while the site status provider
        /// reports it is still waiting for prerequisites, unless force is set. With no status
        /// provider, the update always runs.
        /// </summary>
        public void StartScheduledDeviceClaimUpdate(bool force = false)
        {
            if (!force && _siteStatusProvider?.WaitForPrerequisites() == true)
            {
                _scheduler.Reset();
                return;
            }
            Log.Debug("Starting a scheduled device claim update");
            _untrustedClaimsHandler.StartDeviceClaimsUpdate(
                _onDemandClaims,
                _deviceScriptChecksums,
                scriptsToDownload => CoreApi.DownloadScripts(_tokenProvider.ClaimsToken, scriptsToDownload)
            );
        }

        public PostAuthenticationResponse UpdateClaimsToken(IdentityProvider provider)
        {
            Log.Info("Retrieving claims token.");

            // The key is derived from the CA certificate, the provider and the device. A null key
            // means no cookie is looked up or sent.
            string onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(
                _certificateProvider.CaCertificate, provider, _deviceInfo);

            string onBoardingCookie = null;
            if (onBoardingKey != null)
            {
                Log.Info($"Fetching on-boarding cookie for '{onBoardingKey}' from secure storage.");
                onBoardingCookie = _secureStorage.FetchOnBoardingCookie(onBoardingKey);
                if (string.IsNullOrEmpty(onBoardingCookie))
                {
                    Log.Info("No on-boarding cookie found.");
                    // An empty stored cookie is sent as absent, not as an empty value.
                    onBoardingCookie = null;
                }
                else
                {
                    Log.Info($"On-boarding cookie available for '{onBoardingKey}'.");
                }
            }

            AuthenticationData authenticationData = CoreApi.GetClaimsToken(
                provider, _deviceInfo, _tokenProvider.ClaimsToken, onBoardingCookie);

            PostAuthenticationResponse result = HandlePostAuthentication(authenticationData, onBoardingKey);
            // The provider's token is only needed for this exchange and is dropped after the
            // result is stored.
            provider.DiscardToken();

            return result;
        }

        public AuthorizationData UpdateEntitlementTokens()
        {
            Log.Info("Retrieving entitlement tokens.");

            var tokens = CoreApi.Authorize(_tokenProvider.ClaimsToken, _untrustedClaimsHandler.UntrustedClaimsToken);

            // Authorization data is replaced only when at least one entitlement token arrives. An
            // empty response keeps the previous data, but a returned claims token is still taken.
            if (tokens.Tokens.Count > 0)
            {
                Log.Info($"{tokens.Tokens.Count} new entitlement token(s) retrieved.");
                var sortedPolicyNames = new SortedSet<string>();
                foreach (var entitlementSite in tokens.SiteEntitlements)
                {
                    Log.Info($"Entitlements for '{entitlementSite.Name}': {string.Join(", ", entitlementSite.Entitlements.Select(e => e.Name))}");
                    sortedPolicyNames.UnionWith(entitlementSite.Entitlements.SelectMany(e => e.PolicyNames).ToHashSet());
                }
                Log.Info($"Policies: {string.Join(", ", sortedPolicyNames)}");

                List<RingfenceRuleContract> ringfenceRules = tokens.RingfenceRules;
                if (ringfenceRules != null && ringfenceRules.Count > 0)
                {
                    Log.Info($"{ringfenceRules.Count} Ringfence Rules are received.");
                }
                string proxyAutoConfigUrl = tokens.ProxyAutoConfigUrl;
                if (!String.IsNullOrEmpty(proxyAutoConfigUrl))
                {
                    string persistent = tokens.ProxyAutoConfigPersist ? "" : "not";
                    Log.Info($"Proxy Auto Config '{proxyAutoConfigUrl}' is received. It will {persistent} persist.");
                }
                string trustedNetworkCheckDnsSuffix = tokens.TrustedNetworkCheckDnsSuffix;
                if (!String.IsNullOrEmpty(trustedNetworkCheckDnsSuffix))
                {
                    Log.Info($"Trusted Network Check for DNS Suffix '{trustedNetworkCheckDnsSuffix}' is received.");
                }
                if (tokens.ClientSettings != null)
                {
                    Log.Info($"Client settings received: {tokens.ClientSettings}");
                }
                _tokenProvider.AuthorizationData = tokens;
            }
            if (tokens.ClaimsToken != null)
            {
                _tokenProvider.ClaimsToken = tokens.ClaimsToken;
            }

            return tokens;
        }

        public bool UpdateVpnCertificate(ControllerUrl controllerUrl)
        {
            Log.Info("Retrieving VPN certificate.");

            // Without a distinguished name the VPN certificate storage name cannot be formed, so
            // the claims token is marked expired to force a fresh sign-in.
            if (string.IsNullOrEmpty(_tokenProvider.ClaimsToken?.Info.DistinguishedName))
            {
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                return false;
            }

            if (!RetrieveVpnCertificate(controllerUrl))
            {
                Log.Warn("RetrieveVpnCertificate failed");
                return false;
            }

            return true;
        }

        private bool RetrieveVpnCertificate(ControllerUrl controllerUrl)
        {
            var distinguishedName = _tokenProvider.ClaimsToken.Info.DistinguishedName;
            var vpnCertStorageName = ControllerCertificate.CreateCertificateStorageName(controllerUrl, distinguishedName);
            return _certificateProvider.RetrieveVpnCertificate(
                CoreApi, _tokenProvider.ClaimsToken, _secureStorage, vpnCertStorageName);
        }

        public PostAuthenticationResponse HandlePostAuthentication(AuthenticationData authenticationData, string onBoardingKey)
        {
            // Callers without a provider-based key fall back to a key built from the username in
            // the returned claims token.
            if (onBoardingKey == null)
            {
                string username = authenticationData.ClaimsToken.Info.Username;
                onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate, username, _deviceInfo);
            }

            var result = new PostAuthenticationResponse();
            if (authenticationData.OnBoardingCookie != null && onBoardingKey != null)
            {
                Log.Info("A new on-boarding cookie received, storing");
                _secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationData.OnBoardingCookie);
            }
            if (authenticationData.PasswordWarning != null)
            {
                Log.Info("Password expiration warning received.");
                result.PasswordWarning = authenticationData.PasswordWarning;
            }

            Log.Info($"Authentication succeeded. Claims Token: [{authenticationData.ClaimsToken.Info}]," +
                     $" On-demand Claims: [{authenticationData.OnDemandClaims.ToArrayString()}], Device Scripts: [{authenticationData.DeviceScriptChecksums.ToArrayString()}]");

            _tokenProvider.AuthenticationData = authenticationData;
            _tokenProvider.ClaimsToken = authenticationData.ClaimsToken;
            // The claims update reads the new token from the download closure, so the token
            // provider is set before the update starts.
            InactivityTimeoutMinutes = authenticationData.InactivityTimeoutMinutes;

            RunDeviceClaimsUpdate(authenticationData.OnDemandClaims, authenticationData.DeviceScriptChecksums,
                scriptsToDownload => CoreApi.DownloadScripts(authenticationData.ClaimsToken, scriptsToDownload));

            return result;
        }

        /// <summary>
        /// Called after the controller's SSL certificate was rejected. Order matters: the core API
        /// is re-initialised with the next CA first, then storage is migrated using the prefix of
        /// the still-current CA, and only then is the current CA replaced. Swapping the CA earlier
        /// would make both prefixes come from the new certificate.
        /// </summary>
        public bool MigrateNextCaCertificate(ControllerUrl controllerUrl)
        {
            Log.Info($"SSL certificate of controller '{controllerUrl.Url.Host}'" +
                     $" was not accepted. Trying the next CA certificate stored in the system.");
            string nextCaCertificate = _secureStorage.FetchNextCaCertificate(controllerUrl.Url.Host);
            // With no next CA there is nothing to migrate, so a pending forced certificate update
            // is cleared and the caller rethrows the original failure.
            if (string.IsNullOrEmpty(nextCaCertificate))
            {
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                Log.Info("No next CA certificate found.");
                return false;
            }
            CoreApi.Initialize(controllerUrl, nextCaCertificate);
            Log.Info($"Next CA certificate is in use. Migrating storage.");
            string currentOnBoardingPrefix = ControllerOnBoarding.GetOnBoardingPrefix(_certificateProvider.CaCertificate);
            string nextOnBoardingPrefix = ControllerOnBoarding.GetOnBoardingPrefix(nextCaCertificate);
            _secureStorage.MigrateNextCaCertificate(controllerUrl.Url.Host, currentOnBoardingPrefix, nextOnBoardingPrefix);
            _certificateProvider.CaCertificate = nextCaCertificate;
            // A new CA means the stored VPN certificate no longer matches, so its refresh is
            // forced.
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            return true;
        }

        public bool InitializeOtpSeed(
            IdentityProvider identityProvider,
            Guid providerId,
            out IOtpSeed otpSeed)
        {
            Log.Info($"Initializing OTP seed for {providerId}");

            otpSeed = null;
            try
            {
                // Only credential providers contribute a password; other providers send null.
                otpSeed = CoreApi.InitializeOtpSeed(_tokenProvider.ClaimsToken, providerId, (identityProvider as CredentialProvider)?.Credentials.Password);
                return otpSeed != null;
            }
            catch (IOException ex)
            {
                Log.Error("Connection to controller during OTP seed initialization has failed. " +
                    "Reason: " + ex.Message);
                return false;
            }
            catch (HttpException ex)
            {
                Log.Error("Request to controller during OTP initialization has been rejected." +
                          $" Reason: (HTTP {ex.StatusCode}) {ex.Message}");
                return false;
            }
        }

        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider)
        {
            Log.Info("Initializing on-boarding OTP seed.");
            try
            {
                return CoreApi.InitializeOnBoardingOtpSeed(provider, _deviceInfo);
            }
            catch (CertificateInvalidException)
            {
                // Only one migration is tried; if the retried call also fails with an invalid
                // certificate, that exception propagates unchanged.
                if (!MigrateNextCaCertificate(CoreApi.ControllerUrl))
                {
                    throw;
                }
                return CoreApi.InitializeOnBoardingOtpSeed(provider, _deviceInfo);
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during on-boarding OTP seed initialization has failed. " +
                          "Reason: " + e.Message);
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                Log.Error("Request to controller during on-boarding OTP initialization has been rejected. " +
                           $"Reason: (HTTP {e.StatusCode}) {e.Message}");
                // No error message defined for this case.
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        public PostAuthenticationResponse ValidateOnBoardingOtp(IdentityProvider identityProvider, IOtpSeed seed, string otp, ref bool canceled)
        {
            Log.Info("Sending on-boarding OTP to controller.");

            try
            {
                // For push seeds that ask for the password, the password replaces the typed OTP.
                if ((seed as PushOtp)?.SendPassword == true)
                {
                    if (identityProvider is CredentialProvider credentialProvider)
                    {
                        otp = credentialProvider.Credentials.Password;
                    }
                }
                string state = (seed as RadiusChallenge)?.State;
                AuthenticationData authenticationData;
                try
                {
                    authenticationData = CoreApi.OnBoardWithOtp(
                        identityProvider, _tokenProvider.ClaimsToken, _deviceInfo, otp, state, (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
                }
                catch (CertificateInvalidException)
                {
                    if (!MigrateNextCaCertificate(CoreApi.ControllerUrl))
                    {
                        throw;
                    }
                    authenticationData = CoreApi.OnBoardWithOtp(
                        identityProvider, _tokenProvider.ClaimsToken, _deviceInfo, otp, state, (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
                }
                string onBoardingCookieKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(
                    _certificateProvider.CaCertificate, identityProvider, _deviceInfo);

                // User has canceled the OTP: Discard authentication response and store new cookie with its original key instead
                if (canceled && onBoardingCookieKey != null)
                {
                    Log.Info("On-boarding with OTP succeeded but the user had canceled the OTP." +
                             " Discarding the authentication response but storing the on-boarding cookie.");
                    _secureStorage.StoreOnBoardingCookie(onBoardingCookieKey, authenticationData.OnBoardingCookie);
                    return null;
                }

                Log.Info("Successfully on-boarded with OTP.");
                var result = HandlePostAuthentication(authenticationData, onBoardingCookieKey);
                identityProvider.DiscardToken();
                return result;
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during on-boarding OTP authentication has failed. " +
                          "Reason: " + e.Message);
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException ex) when (!(ex is HttpPreconditionFailedException))
            {
                string detailErrorMessage = null;
                if (ex.StatusCode == (int)HttpStatusCode.Unauthorized)
                {
                    var error = Serializer.ToObject<AuthenticationErrorContract>(ex.Body);
                    // A "Login" failure means the first sign-in step has expired, so the provider
                    // token is discarded and the whole login must be redone rather than just the
                    // OTP.
                    if (error.FailureType == "Login")
                    {
                        Log.Info("On-boarding OTP authentication has failed because the initial authentication has expired.");
                        identityProvider.DiscardToken();
                        throw new OnBoardingLoginException();
                    }
                    detailErrorMessage = error.Message;
                }
                // A RADIUS challenge carries server-side state. A 401 or 500 invalidates that
                // state, so the challenge has to be requested again instead of retrying the same
                // one.
                if (!string.IsNullOrEmpty((seed as RadiusChallenge)?.State))
                {
                    if (ex.StatusCode == (int)HttpStatusCode.Unauthorized ||
                        ex.StatusCode == (int)HttpStatusCode.InternalServerError)
                    {
                        throw new RadiusReinitializeException(ex, detailErrorMessage);
                    }
                }
                Log.Warn("Request to controller during on-boarding OTP authentication has been rejected." +
                         $" Reason: (HTTP {ex.StatusCode}) {ex.Message}");
                bool invalidInput = HttpResponseCode.IsHttpErrorInvalidInput(ex.StatusCode);
                throw new ErrorMessageException(
                    ControllerOtp.GetOtpErrorMessage(seed is PushOtp, seed is FIDO2Otp, invalidInput), detailErrorMessage);
            }
            catch (ArgumentException e)
            {
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator +
                                                $" ({e.Message})");
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        public void ValidateOtp(IdentityProvider identityProvider, OtpRequestInformation info, ref bool canceled)
        {
            Log.Info($"Sending OTP pin to controller. {info}");

            // Fails before touching the token so an uninitialised connection reports a connection
            // error rather than an HTTP failure.
            if (!CoreApi.IsInitialized)
            {
                throw new ErrorMessageException(DisplayMessages.ControllerConnectionError);
            }
            if (info.SendPassword)
            {
                if (identityProvider is CredentialProvider credentialProvider)
                {
                    info.Otp = credentialProvider.Credentials.Password;
                }
                else
                {
                    // Non-credential providers have no password, so the literal "push" is sent as
                    // the OTP.
                    info.Otp = "push";
                }
            }
            try
            {
                ClaimsToken otpClaimsToken = CoreApi.GetOtpAuthenticationClaimsToken(_tokenProvider.ClaimsToken, info);
                // The server has already accepted the OTP here, so a cancel only stops the new
                // token from replacing the current one.
                if (canceled)
                {
                    Log.Info($"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix} but" +
                             " the OTP was canceled by user, so discarding it.");
                    return;
                }
                if (otpClaimsToken != null)
                {
                    Log.Info(
                        $"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix}.");
                    _tokenProvider.ClaimsToken = otpClaimsToken;
                }
                else
                {
                    throw new ErrorMessageException(DisplayMessages.InternalError);
                }
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during OTP authentication has failed. " +
                          "Reason: " + e.Message);
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                string detailErrorMessage = null;
                if (e.StatusCode == (int)HttpStatusCode.Unauthorized)
                {
                    RestErrorContract error = Serializer.ToObject<RestErrorContract>(e.Body);
                    detailErrorMessage = error.Message;
                }
                // Only RADIUS flows carry state, so only they can be reinitialised after a 401 or
                // 500.
                if (info.State != null)
                {
                    if (e.StatusCode == (int)HttpStatusCode.Unauthorized ||
                        e.StatusCode == (int)HttpStatusCode.InternalServerError)
                    {
                        throw new RadiusReinitializeException(e, detailErrorMessage);
                    }
                }
                Log.Error($"Request to controller during OTP authentication has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
                bool invalidInput = HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode);
                throw new ErrorMessageException(
                    ControllerOtp.GetOtpErrorMessage(info.Push, info.FIDO2, invalidInput), detailErrorMessage);
            }
        }

        /// <summary>
        /// Returns false with a display message instead of throwing. The message is chosen by the
        /// input kind: a SAML token, then signed data, then a plain password.
        /// </summary>
        public bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage)
        {
            Log.Info($"Sending Password to controller. {info}]");
            errorMessage = null;
            if (!CoreApi.IsInitialized)
            {
                errorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
                return false;
            }
            try
            {
                ClaimsToken enterPasswordClaimsToken = CoreApi.GetEnterPasswordClaimsToken(_tokenProvider.ClaimsToken, info);
                if (enterPasswordClaimsToken != null)
                {
                    Log.Info(
                        $"Successfully got a new claims token with Password for {info.RemedyProperties.ClaimSuffix}.");
                    _tokenProvider.ClaimsToken = enterPasswordClaimsToken;
                    return true;
                }
                errorMessage = new ErrorMessage(DisplayMessages.InternalError);
            }
            catch (HttpException e)
            {
                Log.Error("Request to controller during Password authentication has been rejected. " +
                          $"Reason: (HTTP {e.StatusCode}) {e.Message}");
                string message = DisplayMessages.InternalError;
                // Invalid-input codes map to a credential-specific message; every other rejection
                // shows the generic internal error.
                if (HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode))
                {
                    if (!string.IsNullOrEmpty(info.SamlToken))
                    {
                        message = DisplayMessages.SamlFailed;
                    }
                    else if (info.SignedData != null)
                    {
                        message = DisplayMessages.CertificateFailed;
                    }
                    else
                    {
                        message = DisplayMessages.InvalidPassword;
                    }
                }
                errorMessage = new ErrorMessage(message);
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during Password authentication has failed. " +
                          "Reason: " + e.Message);
                errorMessage = new ErrorMessage(e.Message);
            }
            return false;
        }
    }
}
