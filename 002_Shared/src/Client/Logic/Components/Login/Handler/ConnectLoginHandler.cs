using System.IO;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Base for handlers that sign in against the controller; the controller is set up lazily on
    /// first use and torn down on Dispose.
    /// </summary>
    public abstract class ConnectLoginHandler<T> : LoginHandler<T> where T : ILoginAction, new()
    {
        protected readonly IControllerLoginApi LoginApi;
        protected readonly LoginData LoginData;
        private readonly AuthenticationDisplayMessages _displayMessages;
        private readonly ISessionSettingsProvider _sessionSettingsProvider;

        protected readonly StatusProvider StatusProvider;
        
        protected AppSettings AppSettings => StatusProvider.AppSettings;
        protected ControllerDefinedClientSettings ClientSettings => _sessionSettingsProvider.ClientSettings;

        protected ConnectLoginHandler(ISessionSettingsProvider sessionSettingsProvider, StatusProvider statusProvider, IControllerLoginApi loginApi,
            LoginData loginData) : this(sessionSettingsProvider, statusProvider, loginApi, loginData, new AuthenticationDisplayMessages())
        {
        }
        
        /// <summary>
        /// Guards controller initialisation against Dispose, so CleanUp never runs while
        /// InitializeController is in progress.
        /// </summary>
        private readonly object _lock = new object();
        protected ConnectLoginHandler(ISessionSettingsProvider sessionSettingsProvider, StatusProvider statusProvider, IControllerLoginApi loginApi,
            LoginData loginData, AuthenticationDisplayMessages displayMessages) : base(sessionSettingsProvider.ActionCenter)
        {
            _sessionSettingsProvider = sessionSettingsProvider;
            StatusProvider = statusProvider;
            LoginApi = loginApi;
            LoginData = loginData;
            _displayMessages = displayMessages;
        }

        protected void Login()
        {
            try
            {
                Initialize(LoginData);

                // Initialize must run first; Login relies on a controller set up for this
                // LoginData's URL and identity provider.
                LoginApi.Login(LoginData, _displayMessages);
            }
            catch (OnBoardingOtpException ex)
            {
                // Stores the enrolment message before rethrowing so the OTP step can show it even
                // if the caller only catches the exception type.
                LoginData.OnBoardingOtpMessage = ex.OtpMessage;
                throw;
            }
            catch (IOException)
            {
                // IOException is turned into a display message so callers only need to handle
                // ErrorMessageException.
                throw new ErrorMessageException(DisplayMessages.CouldNotEstablishConnection);
            }
        }

        protected ProviderNameObject FetchProviderDetails()
        {
            Initialize(LoginData);

            return LoginApi.GetProviderDetails(LoginData.IdentityProvider.Name);
        }

        private void Initialize(LoginData loginData)
        {
            lock (_lock)
            {
                // Check and initialisation sit under one lock so concurrent callers initialise the
                // controller only once.
                if (!LoginApi.IsControllerInitialized())
                {
                    LoginApi.InitializeController(loginData.ControllerUrl, null, loginData.IdentityProvider.Name, out _, out _);
                }
            }
        }
        
        protected IOtpSeed InitializeOnBoardingOtpSeed() => LoginApi.InitializeOnBoardingOtpSeed();

        public override void Dispose()
        {
            // Base Dispose finishes the handler before the controller is cleaned up, both under
            // the lock so no Initialize runs in between.
            lock (_lock)
            {
                base.Dispose();
                LoginApi.CleanUp();
            }
        }
    }
}
