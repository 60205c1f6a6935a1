using System;
using System.IO;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Sign-in through an OIDC provider; a stored refresh token may allow login without opening the
    /// provider.
    /// </summary>
    public class ConnectOidcLoginHandler: ConnectLoginHandler<ExternalLoginAction>
    {
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly OidcProvider _provider;
        private readonly ISecureStorage _secureStorage;

        private ProviderHandler _providerHandler;
        private bool _tryProviderLogin;
        private bool _switchUser;

        public ConnectOidcLoginHandler(ISessionSettingsProvider sessionSettingsProvider, StatusProvider statusProvider, IControllerLoginApi controllerLoginApi,
            ISecureStorage secureStorage, ProviderHandlerFactory providerHandlerFactory, LoginData loginData,
            OidcProvider provider) : base(sessionSettingsProvider, statusProvider, controllerLoginApi, loginData, new OidcAuthenticationDisplayMessages())
        {
            _providerHandlerFactory = providerHandlerFactory;
            _provider = provider;
            _secureStorage = secureStorage;
        }

        protected override void HandleCancel(ExternalLoginAction action)
        {
            // While the provider flow has reported back (_tryProviderLogin), cancel is ignored so
            // the pending result can still be processed.
            if (!_tryProviderLogin && action.LoginInProgress)
            {
                CleanProviderHandler();
                action.LoginInProgress = false;
                RequestNewInput(action);
            }
        }

        protected override void DefaultActionData(ExternalLoginAction action)
        {
            try
            {
                // A missing or malformed stored token leaves Username and RefreshToken null, which
                // forces a fresh provider login.
                OidcRefreshToken token = OidcRefreshToken.CreateFromJson(_secureStorage.FetchOidcRefreshToken(_provider.Name));

                action.Username = token?.Username;
                action.Provider = _provider.Name;
                _provider.RefreshToken = token?.RefreshToken;
            }
            catch (FormatException)
            {
                Log.Warn("Stored RefreshToken not properly formatted.");
            }
        }

        protected override void CleanUp(ExternalLoginAction action)
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
            _tryProviderLogin = false;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin) => allowAutoLogin && AppSettings.AutoSaml;
        protected override void RemoveErrorMessages(ExternalLoginAction action) { }

        protected override void HandleInput(ExternalLoginAction action)
        {
            try
            {
                // Skipped once tokens exist because the provider handler may already have fetched
                // the details.
                if (!_provider.HasTokens)
                {
                    // Providers Handler may have already fetched this information.
                    ProviderNameObject providerNameObject = FetchProviderDetails();
                    _provider.UpdateDetails(providerNameObject);
                }
            }   
            catch (ErrorMessageException errorMessageException)
            {
                action.ErrorMessage = errorMessageException.ErrorMessage;
            }
            catch (IOException e)
            {
                Log.Warn($"Failed to connect to Controller to download additional provider details: '{e.Message}'");
                action.ErrorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to download additional provider details: '{e.Message}'");
                action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
                RequestNewInput(action);
                return;
            }

            // Switching user drops the stored refresh token so the next provider login cannot
            // reuse the previous account.
            if (action.SwitchUser)
            {
                _provider.RefreshToken = null;
                action.Username = null;
                _secureStorage.RemoveOidcRefreshToken(_provider.Name);
                // Kept in a field because the flag on the action is reset and later retries and
                // renewals still need it.
                _switchUser = action.SwitchUser;
                action.SwitchUser = false;
            }

            // LoginInProgress without a provider result means the provider flow is already open,
            // so the same handler is asked to retry.
            if (action.LoginInProgress && !_tryProviderLogin)
            {
                // User hit the retry button
                RequestNewInput(action);

                try
                {
                    ((OidcHandler)_providerHandler).Retry(_switchUser);
                }
                catch (ErrorMessageException errorMessageException)
                {
                    Log.Warn($"OIDC retry failed '{errorMessageException.Message}'");
                    action.ErrorMessage = errorMessageException.ErrorMessage;
                    RequestNewInput(action);
                }
                return;
            }

            // ValidateLogin runs first so existing tokens can log in without opening the provider
            // at all.
            if (!ValidateLogin(action) && !_tryProviderLogin)
            {
                if (action.ErrorMessage != null)
                {
                    RequestNewInput(action);
                    return;
                }

                action.LoginInProgress = true;

                // A new handler per attempt; the previous one was cleaned when the last attempt
                // ended.
                _providerHandler = _providerHandlerFactory.CreateProviderHandler(_provider, StatusProvider.AppSettings);
                try
                {
                    // Don't continue with provider connection if autostart is not desired and token already available
                    if (_providerHandler.RenewToken(() => { HandleHandlerInput(action); }, _switchUser))
                    {
                        CleanProviderHandler();
                        if (ValidateLogin(action))
                        {
                            return;
                        }

                        // The renewed token did not lead to a login, so the user sees the form
                        // again.
                        action.LoginInProgress = false;
                    }
                    action.Username = null;
                }
                catch (ErrorMessageException ex)
                {
                    Log.Warn($"OIDC login failed '{ex.Message}'");
                    action.ErrorMessage = ex.ErrorMessage;
                    action.LoginInProgress = false;
                    action.Username = null;
                    CleanProviderHandler();
                }

                RequestNewInput(action);
                return;
            }

            // Reached after the provider reported back but ValidateLogin still failed; the token
            // is discarded so the next attempt starts fresh.
            if (_tryProviderLogin)
            {
                action.LoginInProgress = false;
                action.Username = null;
                _tryProviderLogin = false;

                // Since the provider handler does not allow to recognize issues like expired id tokens we want to ensure the user errors
                if (!ErrorMessage.HasError(action.ErrorMessage))
                {
                    action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
                }

                CleanProviderHandler();
                _provider.DiscardToken();
                RequestNewInput(action);
            }
        }

        /// <summary>
        /// Callback from the provider handler: marks that a provider result arrived and queues
        /// another HandleInput through RequireProcessing.
        /// </summary>
        private void HandleHandlerInput(ExternalLoginAction action)
        {
            _tryProviderLogin = true;
            action.LoginInProgress = false;
            CleanProviderHandler();
            RequestNewInput(action, true);
            RequireProcessing();
        }

        private void CleanProviderHandler()
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
        }

        /// <summary>
        /// Returns true only once Finish has been called with LoggingIn or OnBoardingOtp; on false
        /// any error is stored on the action.
        /// </summary>
        private bool ValidateLogin(ExternalLoginAction action)
        {
            // Without tokens a controller login cannot succeed, so no request is made.
            if (!_provider.HasTokens)
            {
                Log.Debug("OIDC tokens missing, don't try logging in yet.");
                return false;
            }

            ErrorMessage errorMessage;
            try
            {
                Login();

                Finish(LoginState.LoggingIn);

                return true;
            }
            catch (OnBoardingOtpException ex)
            {
                LoginData.OnBoardingOtpMessage = ex.OtpMessage;
                try
                {
                    // the Username has not been downloaded yet when we logged in with the token from the identity provider
                    if (!string.IsNullOrEmpty(ex.Username) && string.IsNullOrEmpty(_provider.Username))
                    {
                        Log.Info(
                            "Couldn't get the username from the  IdToken. Will retry the on-boarding cookie for the username from the Controller");
                        _provider.Username = ex.Username;
                        // Recurses once at most: after Username is set the condition no longer
                        // holds.
                        return ValidateLogin(action);
                    }

                    // First-time enrolment: the OTP seed is fetched before moving to the enrolment
                    // state.
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                    Finish(LoginState.OnBoardingOtp);
                    return true;
                }
                catch (ErrorMessageException errorMessageException)
                {
                    errorMessage = errorMessageException.ErrorMessage;
                }
            }
            catch (ErrorMessageException errorMessageException)
            {
                errorMessage = errorMessageException.ErrorMessage;
            }
            

            action.ErrorMessage = errorMessage;
            return false;
        }
    }
}
