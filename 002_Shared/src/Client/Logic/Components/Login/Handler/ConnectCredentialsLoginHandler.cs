using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Utility.Json;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Signs in with username and password, storing or removing saved credentials according to
    /// RememberMe and server settings.
    /// </summary>
    public class ConnectCredentialsLoginHandler : ConnectLoginHandler<CredentialsLoginAction>
    {
        private readonly ISecureStorage _secureStorage;
        private readonly ISettingsManager _settingsManager;
        private readonly CredentialProvider _provider;

        public ConnectCredentialsLoginHandler(ISessionSettingsProvider sessionSettingsProvider, StatusProvider statusProvider, IControllerLoginApi controllerLoginApi, ISecureStorage secureStorage, ISettingsManager settingsManager, LoginData loginData, CredentialProvider provider) : base(sessionSettingsProvider, statusProvider, controllerLoginApi, loginData)
        {
            _provider = provider;
            _secureStorage = secureStorage;
            _settingsManager = settingsManager;
        }

        protected override void HandleCancel(CredentialsLoginAction action)
        {
            // Do nothing
        }

        protected override void DefaultActionData(CredentialsLoginAction action)
        {
            action.RememberMe = _provider.RememberMe;
            var credentials = _secureStorage.FetchCredentials(_settingsManager.Profile);
            action.Username = credentials?.Username;
            action.Password = credentials?.Password;
            // The password is prefilled from secure storage, so in stored mode it may be hidden
            // from the user yet still filled in.
            action.UseStoredCredentials = LoginData.UseStoredCredentials;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            var hasCredentials = _secureStorage.HasCredentials(_settingsManager.Profile);
            // Auto login happens always for a service, on the web whenever credentials are stored,
            // and otherwise only with stored credentials, the allow flag and RememberMe.
            return _settingsManager.IsService || _settingsManager.IsWeb && hasCredentials || hasCredentials && allowAutoLogin && _provider.RememberMe;
        }

        protected override void RemoveErrorMessages(CredentialsLoginAction action)
        {
            // We don't remove any error messages.
        }

        protected override void HandleInput(CredentialsLoginAction action)
        {
            var username = action.Username;
            var password = action.Password;
            // A password may be empty only when stored credentials are used; in that case the
            // stored password is fetched below.
            if (string.IsNullOrEmpty(username) || !action.UseStoredCredentials && string.IsNullOrEmpty(password))
            {
                Log.Debug("No credentials provided.");
                action.ErrorMessage = new ErrorMessage(new AuthenticationDisplayMessages().AuthenticationFailed);
                RequestNewInput(action);
                return;
            }
            // In stored mode the typed password is ignored and the saved one for this profile is
            // used; it may be null.
            var loginPassword = action.UseStoredCredentials ? _secureStorage.FetchCredentials(_settingsManager.Profile)?.Password : password;
            var credentials = new Credentials(username, loginPassword);
            _provider.Credentials = credentials;

            try
            {
                Login();

                StoreSettings(action, credentials);
                Finish(LoginState.LoggingIn);
            }
            catch (OnBoardingOtpException e)
            {
                // The first factor succeeded, so credentials are saved before OTP enrollment
                // begins.
                LoginData.OnBoardingOtpMessage = e.OtpMessage;
                StoreSettings(action, credentials);

                try
                {
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                    Finish(LoginState.OnBoardingOtp);
                }
                catch (ErrorMessageException ex)
                {
                    action.ErrorMessage = ex.ErrorMessage;

                    RequestNewInput(action);
                }
            }
            catch (ErrorMessageException e)
            {
                action.ErrorMessage = e.ErrorMessage;

                RequestNewInput(action);
            }
        }

        private void StoreSettings(CredentialsLoginAction action, Credentials credentials)
        {
            // A service never changes RememberMe, the provider setup or stored credentials.
            if (_settingsManager.IsService)
            {
                return;
            }

            // Once we got a success response we store all user specific login settings
            if (ClientSettings != null)
            {
                // The server's KeepMeSignedIn overrides the user's choice unless it is Show; any
                // other value leaves RememberMe unchanged.
                switch (ClientSettings.KeepMeSignedIn)
                {
                    case Toggle.Enabled:
                        _provider.RememberMe = true;
                        break;
                    case Toggle.Disabled:
                        _provider.RememberMe = false;
                        break;
                    case Toggle.Show:
                        _provider.RememberMe = action.RememberMe;
                        break;
                }
            }
            else
            {
                _provider.RememberMe = action.RememberMe;
            }

            AppSettings.Setup.UpdateIdentityProvider(_provider);
            // Turning RememberMe off deletes any credentials already stored for the profile.
            if (_provider.RememberMe)
            {
                _secureStorage.StoreCredentials(credentials, _settingsManager.Profile);
            }
            else
            {
                _secureStorage.RemoveCredentials(_settingsManager.Profile);
            }
        }
    }
}
