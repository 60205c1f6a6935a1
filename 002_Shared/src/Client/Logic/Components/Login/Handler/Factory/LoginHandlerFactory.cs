using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.Login.Handler.Factory
{
    public class LoginHandlerFactory
    {
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly StatusProvider _statusProvider;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly ControllerLoginApi _controllerLoginApi;
        private readonly IFIDO2Communication _fido2Communication;

        public LoginHandlerFactory(ProviderHandlerFactory providerHandlerFactory, StatusProvider statusProvider,
            ISettingsManager settingsManager, ISecureStorage secureStorage, ControllerLoginApi controllerLoginApi, IFIDO2Communication fido2Communication)
        {
            this._providerHandlerFactory = providerHandlerFactory;
            this._statusProvider = statusProvider;
            this._settingsManager = settingsManager;
            this._secureStorage = secureStorage;
            this._controllerLoginApi = controllerLoginApi;
            this._fido2Communication = fido2Communication;

        }

        /// <summary>
        /// The identity provider picks its own handler type. The factory only passes in its shared
        /// services.
        /// </summary>
        public ILoginHandler CreateFromProvider(LoginData loginData,
            ISessionSettingsProvider sessionSettingsProvider)
        {
                return loginData.IdentityProvider.CreateLoginHandler(sessionSettingsProvider, _statusProvider, _controllerLoginApi, _providerHandlerFactory, _settingsManager, _secureStorage,  loginData);
        }

        /// <summary>
        /// The handler is picked by seed type: a push seed gets the push handler, a FIDO2 seed gets
        /// the security-key handler, and any other seed, including null, falls back to typed codes.
        /// The push check comes first, so it wins if a seed type matches both.
        /// </summary>
        public ConnectLoginHandler<OnBoardingOtpAction> CreateOnBoardingOtpLoginHandler(LoginData loginData,
            ISessionSettingsProvider sessionSettingsProvider, StatusProvider statusProvider)
        {
            if (loginData.OnBoardingOtpSeed is PushOtp)
            {
                return new OnBoardingOtpPushLoginHandler(sessionSettingsProvider, statusProvider, _controllerLoginApi, loginData);
            }
            if (loginData.OnBoardingOtpSeed is FIDO2Otp)
            {
                return new OnBoardingOtpFIDO2LoginHandler(sessionSettingsProvider, statusProvider, _controllerLoginApi, _fido2Communication, loginData);
            }
            return new OnBoardingOtpLoginHandler(sessionSettingsProvider, statusProvider, _controllerLoginApi, loginData);
        }
    }
}
