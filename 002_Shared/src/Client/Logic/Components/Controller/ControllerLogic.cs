using System;
using System.IO;
using System.Security.Cryptography;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Factory;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerLogic
    {
        private enum TokenUpdateStatus
        {
            NoUpdate,
            UpdateEntitlement,
            UpdateClaimsToken,
            StartTokenRenewal,
            TokenRenewalOngoing,
            RefreshClaimsToken
        }

        private const int MaxTokenUpdateRetries = 5;

        private readonly ControllerUrl _controllerUrl;
        private readonly IdentityProvider _identityProvider;
        private TokenUpdateStatus _tokenUpdateStatus;

        private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly Timeout _controllerTimeout;
        private int _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
        private bool _checkNextCaCertificate = true;

        private readonly ControllerApi _controllerApi;

        private readonly bool _isService;

        public event LogoutDelegate OnLogout;

        public ControllerLogic(
            bool isService,
            ControllerUrl controllerUrl,
            IdentityProvider identityProvider,
            ControllerApi controllerApi,
            UserActionLifeCycleLogic userActionLifeCycleLogic,
            ITokenProvider tokenProvider,
            ICertificateProvider certificateProvider,
            ISiteStatusProvider siteStatusProvider)
        {
            _isService = isService;
            _controllerUrl = controllerUrl;
            _identityProvider = identityProvider;
            _controllerApi = controllerApi;
            _controllerApi.SetStatusProvider(siteStatusProvider);

            _userActionLifeCycleLogic = userActionLifeCycleLogic;
            _tokenProvider = tokenProvider;

            Status = LogicStatus.Working;
            
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;

            _controllerTimeout = TimeoutSettings.CreateBackoffTimeout();

            _certificateProvider = certificateProvider;
        }

        public LogicStatus Status { get; private set; }

        public void Dispose()
        {
            _controllerApi.CleanUp();
        }

        public void Process(Time currentTime)
        {
            Status = LogicStatus.Working;

            if (!_controllerTimeout.HasTimedOut(currentTime))
            {
                return;
            }

            try
            {
                // The backoff is armed before the work, so any exception that escapes
                // InternalProcess leaves it active and delays the next attempt. Only a pass that
                // completes sets it to Inactive and reports Idle.
                _controllerTimeout.ActivateTimeout(currentTime, Timeout.Behavior.Normal);
                InternalProcess();
                _controllerTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;
                Status = LogicStatus.Idle;
            }
            catch (CertificateInvalidException ex)
            {
                // Rejected certificates flip between NextCaCert and NoUpdate, so the next pass
                // retries with the other CA. If both are rejected, the flipping goes on with each
                // backoff period.
                if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
                {
                    Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted with next CA. " +
                                    $"Will try with the old CA. Reason: {ex.Message}");
                    _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                }
                else
                {
                    Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. " +
                                    $"Will check next CA certificate. Reason: {ex.Message}");

                    _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
                }
            }
            catch (HttpNotAcceptableException ex)
            {
                // This is the only exception rethrown out of Process, so an API version mismatch
                // reaches the caller instead of being logged and retried.
                throw new ApiVersionIncompatibleException(ex.Message, ex);
            }
            catch (HttpInternalServerError ex)
            {
                Log.Error($"Internal Server Error (HTTP 500) received from controller '{_controllerUrl}'. Message: {ex.Message}");
            }
            catch (HttpException ex)
            {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {ex.Message}");
            }
            catch (IOException ex)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {ex.Message}");
            }
            catch (FormatException ex)
            {
                Log.Error($"JSON parsing error. {ex}");
            }
        }

        private void InternalProcess()
        {
            // A successful migration to the next CA makes the current claims token unusable, so it
            // is marked Expired. The steps below then fetch a new one in this same pass.
            if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert &&
                _controllerApi.MigrateNextCaCertificate(_controllerUrl))
            {
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
            }


            if (_tokenUpdateStatus == TokenUpdateStatus.StartTokenRenewal)
            {
                // The status is set to TokenRenewalOngoing before Consume, so later passes do not
                // queue a second renewal while the user is still acting. Only the callback moves
                // the status on to UpdateClaimsToken.
                _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;

                _userActionLifeCycleLogic.Consume(new TokenRenewalConsumable(() =>
                {
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                }));
            }

            // A new state is chosen only from NoUpdate, so an update already in progress is never
            // replaced. Claims-token work comes before entitlement work because the entitlement
            // check below also requires NoUpdate.
            if (_tokenProvider.ClaimsTokenValidity != TokenValidity.Valid && _tokenUpdateStatus == TokenUpdateStatus.NoUpdate)
            {
                if (_tokenProvider.ClaimsTokenValidity == TokenValidity.NeedsRefresh)
                {
                    _tokenUpdateStatus = TokenUpdateStatus.RefreshClaimsToken;
                }
                else
                {
                    if (_identityProvider.RequireUiAction)
                    {
                        _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
                    }
                    else
                    {
                        _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                    }
                }
            }

            if (_tokenProvider.EntitlementTokensValidity != TokenValidity.Valid &&
                _tokenUpdateStatus == TokenUpdateStatus.NoUpdate)
            {
                _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            }

            // Initialization ends the pass. Token work starts on the next pass, once the backoff
            // allows it.
            if (ShouldInitialize())
            {
                Log.Info("Initializing controller client.");
                _controllerApi.ReinitializeFetcher(_controllerUrl, ControllerFetcherFactory.SupportedApi);
                return;
            }

            // Every failed refresh falls through to UpdateClaimsToken. The claims-token check
            // below then runs in this same pass and fetches a full new token.
            if (ShouldRefreshClaimsToken())
            {
                Log.Info("Refreshing claims token.");
                try
                {
                    var claimsToken = _controllerApi.CoreApi.RefreshClaimsToken(_tokenProvider.ClaimsToken);
                    Log.Info($"Refresh succeeded. Claims Token: [{claimsToken.Info}]");
                    _tokenProvider.ClaimsToken = claimsToken;
                    _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
                }
                catch (HttpNotFoundException)
                {
                    Log.Info("Controller doesn't support claims token refresh. Will get a new one.");
                    _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                }
                catch (HttpUnauthorizedException)
                {
                    Log.Info("Controller didn't accept the claims token either. Will get a new one.");
                    _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                }
                catch (HttpException ex)
                {
                    Log.Warn($"Unexpected HTTP response from the controller while refreshing the claims token. Reason: {ex.Message}");
                    _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                }
            }

            if (ShouldUpdateClaimsToken())
            {
                try
                {
                    // On success, HandleNewClaimsToken sets UpdateEntitlement, so the entitlement
                    // fetch below also runs in this pass. Passing null to TokenRenewalResult
                    // reports success to the user-action logic.
                    var authResponse = _controllerApi.UpdateClaimsToken(_identityProvider);
                    HandleNewClaimsToken(authResponse);

                    _userActionLifeCycleLogic.TokenRenewalResult(null);
                }
                catch (HttpUnauthorizedException)
                {
                    // A rejected login is a user-facing failure, not a connection failure. The
                    // retry budget is refilled and the user is asked to sign in again.
                    _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
                    Log.Warn($"Authentication to '{_controllerUrl}' failed while renewing claims token. Prompting user to re-authenticate.");
                    _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
                    _userActionLifeCycleLogic.TokenRenewalResult(new ErrorMessage(_identityProvider.AuthenticationFailureMessage));
                }
                catch (HttpPreconditionFailedException ex)
                {
                    // HTTP 412 carries a second-factor challenge in its body. A body that does not
                    // parse throws FormatException, which Process catches and logs.
                    HandleLoginMfa(Serializer.ToObject<OnBoardingRestErrorContract>(ex.Body));
                }
                catch (ArgumentException ex)
                {
                    Log.Warn($"Claims token update failed. {ex.Message}");
                    OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.PleaseContactYourAdministrator + " (" + ex.Message + ")"));
                    // After logout, the rest of the pass is skipped so no further requests are
                    // made with the rejected setup.
                    return;
                }
                catch (CryptographicCachedPinException ex)
                {
                    Log.Info("Failed to authenticate using cached PIN with reason '" + ex.Message + "'");
                    OnLogout?.Invoke(true, new ErrorMessage(DisplayMessages.InvalidCertificatePinError));
                }
                catch (Exception ex) when (ex is CryptographicException || ex is HttpSeeOtherException)
                {
                    Log.Info($"Authentication to '{_controllerUrl}' has been redirected to an external SAML provider while renewing claims token. Prompting user to re-authenticate.");
                    _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
                    _userActionLifeCycleLogic.TokenRenewalResult(new ErrorMessage(ex.Message));
                }
                catch (Exception ex) when (!_isService && _tokenProvider.ClaimsTokenValidity == TokenValidity.Expired && (ex is IOException || ex is HttpException))
                {
                    _tokenUpdateRetriesLeft--;

                    // With 5 retries, the fifth consecutive failure triggers the logout. The
                    // exception is still rethrown, so Process logs it and the backoff stays armed.
                    if (_tokenUpdateRetriesLeft <= 0)
                    {
                        Log.Info($"Claims token could not be updated after {MaxTokenUpdateRetries} retries. Logging out.");
                        OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.ControllerConnectionError));
                    }

                    _userActionLifeCycleLogic.TokenRenewalResult(new ErrorMessage(ex.Message));

                    throw;
                }
            }

            if (ShouldUpdateEntitlementToken())
            {
                try
                {
                    AuthorizationData tokenResponse = _controllerApi.UpdateEntitlementTokens();
                    // An empty entitlement list is treated as having no access at all, and the
                    // device logs out.
                    if (tokenResponse.Tokens.Count == 0)
                    {
                        OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.NoEntitlementToken));
                        return;
                    }
                    // A successful fetch refills the shared retry budget that both the claims path
                    // and the entitlement path use.
                    _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
                    // The status is cleared only if this pass was the entitlement step. A state
                    // set by the claims path in this pass is left alone.
                    if (_tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement)
                    {
                        _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
                    }
                }
                catch (HttpUnauthorizedException)
                {
                    _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
                    Log.Info($"Entitlement token request to controller '{_controllerUrl}' has been rejected. " +
                             "Claims token will be updated.");
                    // A rejected entitlement request means the claims token is no longer accepted.
                    // It is marked Expired, and a new one is fetched on the next pass.
                    _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                }
                catch (Exception ex) when (!_isService && _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired && (ex is IOException || ex is HttpException))
                {
                    _tokenUpdateRetriesLeft--;

                    if (_tokenUpdateRetriesLeft <= 0)
                    {
                        Log.Info($"Entitlement token could not be renewed after {MaxTokenUpdateRetries} retries. Logging out.");
                        OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.ControllerConnectionError));
                    }
                    throw;
                }

            }

            // This runs after the token steps because the request needs the claims token. It runs
            // once per claims token, and HandleNewClaimsToken arms it again.
            if (ShouldCheckNextCaCertificate())
            {
                _certificateProvider.RetrieveNextCaCertificate(_controllerUrl, _controllerApi.CoreApi, _tokenProvider.ClaimsToken);
                _checkNextCaCertificate = false;
            }

            if (ShouldUpdateVpnCertificate())
            {
                _controllerApi.UpdateVpnCertificate(_controllerUrl);
            }
        }

        private void HandleLoginMfa(OnBoardingRestErrorContract onBoardingRestErrorContract)
        {
            Log.Info($"2FA required while updating claims token at '{_controllerUrl}'.");

            // TokenRenewalOngoing keeps later passes from retrying the claims update while the
            // second-factor prompt is open. A successful response goes to HandleNewClaimsToken,
            // and an expired prompt goes to HandleAuthenticationForMfaExpired.
            _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;
            _userActionLifeCycleLogic.TokenRenewalResult(null);

            _userActionLifeCycleLogic.Consume(new RenewalMfaConsumable(onBoardingRestErrorContract.OtpMessage, HandleNewClaimsToken, HandleAuthenticationForMfaExpired));
        }

        private void HandleAuthenticationForMfaExpired()
        {
            // The expired second-factor session is retried as a fresh claims-token update.
            _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
        }


        private void HandleNewClaimsToken(PostAuthenticationResponse authResponse)
        {
            if (authResponse.PasswordWarning != null)
            {
                _userActionLifeCycleLogic.Consume(new PasswordWarningConsumable(authResponse.PasswordWarning.Message, authResponse.PasswordWarning.Expires));
            }

            // Any new claims token refills the retries, triggers an entitlement fetch, and arms
            // the next-CA check again.
            _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            _checkNextCaCertificate = true;
        }

        private bool ShouldInitialize()
        {
            // This requires a CA certificate, since no controller connection is attempted without
            // one.
            return !_controllerApi.IsInitialized &&
                   _controllerUrl != null &&
                   _certificateProvider.CaCertificate != null;
        }

        private bool ShouldRefreshClaimsToken()
        {
            if (!_controllerApi.IsInitialized ||
                _identityProvider == null)
            {
                return false;
            }


            return _tokenUpdateStatus == TokenUpdateStatus.RefreshClaimsToken;
        }

        private bool ShouldUpdateClaimsToken()
        {
            if (!_controllerApi.IsInitialized ||
                _identityProvider == null)
            {
                return false;
            }
            return _tokenUpdateStatus == TokenUpdateStatus.UpdateClaimsToken;
        }

        private bool ShouldUpdateEntitlementToken()
        {
            if (!_controllerApi.IsInitialized
                || _tokenProvider.ClaimsToken == null)
            {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement;
        }

        private bool ShouldUpdateVpnCertificate()
        {
            // A VPN certificate is requested only when none exists or one is forced. A non-expired
            // claims token must also be present, because an expired one would be rejected by the
            // controller.
            if (_controllerApi.IsInitialized 
                    && (_certificateProvider.VpnCertificate == null || _certificateProvider.CertificationForceUpdate == CertificationForceUpdate.VpnCert))
            {
                if (_tokenProvider.ClaimsToken != null)
                {
                    return _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired;
                }
            }
            return false;
        }

        private bool ShouldCheckNextCaCertificate()
        {
            if (!_controllerApi.IsInitialized ||
                _tokenProvider.ClaimsToken == null)
            {
                return false;
            }

            return _checkNextCaCertificate;
        }

        public void StartScheduledDeviceClaimUpdate(bool force = false)
        {
            _controllerApi.StartScheduledDeviceClaimUpdate(force);
        }

    }
}
