using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Http.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using System;
using System.IO;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Sign-in through a SAML provider; it keeps the same state flow as the OIDC handler, without
    /// refresh tokens or user switching.
    /// </summary>
    public class ConnectSamlLoginHandler : ConnectLoginHandler<ExternalLoginAction>
    {
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly SamlProvider _provider;

        private ProviderHandler _providerHandler;
        private bool _tryProviderLogin;

        public ConnectSamlLoginHandler(ISessionSettingsProvider sessionSettingsProvider, StatusProvider statusProvider,
            IControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory, LoginData loginData, 
            SamlProvider provider) : base(sessionSettingsProvider, statusProvider, controllerLoginApi, loginData, new SamlAuthenticationDisplayMessages())
        {
            _providerHandlerFactory = providerHandlerFactory;
            _provider = provider;            
        }

        /// <summary>
        /// Cancel is ignored once the provider has reported back, so the pending result is still
        /// processed.
        /// </summary>
        protected override void HandleCancel(ExternalLoginAction action)
        {
            if (!_tryProviderLogin && action.LoginInProgress)
            {
                CleanProviderHandler();
                action.LoginInProgress = false;
                RequestNewInput(action);
            }
        }

        protected override void DefaultActionData(ExternalLoginAction action)
        {
            action.Provider = _provider.Name;
        }

        protected override void CleanUp(ExternalLoginAction action)
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
            _tryProviderLogin = false;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin) => allowAutoLogin && AppSettings.AutoSaml;

        protected override void RemoveErrorMessages(ExternalLoginAction action)
        {
        }

        protected override void HandleInput (ExternalLoginAction action)
        {
            try
            {
                // An empty token means the provider has not run yet and the redirect url must come
                // from the controller first.
                if (string.IsNullOrEmpty(_provider.Token))
                {
                    // Not yet fetched the redirect url.
                    ProviderNameObject providerNameObject = FetchProviderDetails();
                    // Update url
                    _provider.RedirectUrl = providerNameObject.RedirectUrl;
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

            // The provider flow is already open, so the existing SAML handler is retried instead
            // of starting a new one.
            if (action.LoginInProgress && !_tryProviderLogin)
            {
                // User hit the retry button
                RequestNewInput(action);

                try
                {
                    ((SamlHandler) _providerHandler).Retry(_provider);
                }
                catch (ErrorMessageException errorMessageException)
                {
                    Log.Warn($"SAML retry failed '{errorMessageException.Message}'");
                    action.ErrorMessage = errorMessageException.ErrorMessage;
                    RequestNewInput(action);
                }
                return;
            }

            // ValidateLogin runs first so a token already held can log in without opening the
            // provider.
            if (!ValidateLogin(action) && !_tryProviderLogin)
            {
                // An error from the login attempt is shown rather than starting the provider flow.
                if (action.ErrorMessage != null)
                {
                    RequestNewInput(action);
                    return;
                }

                action.LoginInProgress = true;

                _providerHandler = _providerHandlerFactory.CreateProviderHandler(_provider, StatusProvider.AppSettings);

                try
                {
                    // Unlike OIDC, the result is not checked; completion always arrives through
                    // the callback.
                    _providerHandler.RenewToken(() => { HandleSamlHandlerInput(action); });
                }
                catch (ErrorMessageException ex)
                {
                    Log.Warn($"SAML login failed '{ex.Message}'");
                    action.ErrorMessage = ex.ErrorMessage;
                    action.LoginInProgress = false;
                    CleanProviderHandler();
                }

                RequestNewInput(action);
                return;
            }

            // The provider has reported back but login still failed; the token is discarded so the
            // next attempt starts clean.
            if (_tryProviderLogin)
            {
                action.LoginInProgress = false;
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
        /// Callback from the provider handler: flags the returned result and queues another
        /// HandleInput.
        /// </summary>
        private void HandleSamlHandlerInput(ExternalLoginAction action)
        {
            _tryProviderLogin = true;
            action.LoginInProgress = false;
            CleanProviderHandler();
            RequestNewInput(action, true);
            RequireProcessing();
        }

        private void CleanProviderHandler ()
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
        }

        /// <summary>
        /// True only after Finish has been called; false with no error when the controller answers
        /// with a redirect.
        /// </summary>
        private bool ValidateLogin(ExternalLoginAction action)
        {
            ErrorMessage errorMessage;
            try
            {
                Login();

                Finish(LoginState.LoggingIn);

                return true;
            }
            catch (HttpSeeOtherException)
            {
                return false;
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
                            "Couldn't get the username from the SAML Token. Will retry the on-boarding cookie for the username from the Controller");
                        _provider.Username = ex.Username;
                        // Recurses once at most, since Username is no longer empty afterwards.
                        return ValidateLogin(action);
                    }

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
