using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Factory
{
    /// <summary>
    /// Makes a fresh object graph for each session. The driver, claims handler, status provider and
    /// provider handler factory are shared across sessions.
    /// </summary>
    public class SessionLogicFactory
    {
        private readonly AppConfiguration _appConfig;
        private readonly StatusProvider _statusProvider;
        private readonly IVpnDriver _vpnDriver;
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly IVersionUpdateLogic _versionUpdateLogic;
        private readonly UntrustedClaimsHandler _untrustedClaimsHandler;
        private readonly ClientType _clientType;
        private readonly bool _isAlwaysOnClient;
        private readonly ITokenProvider _singleInstanceTokenProvider;
        private readonly SessionDetailsHandler _singleInstanceSessionDetailsHandler;

        private TimeoutSettings TimeoutSettings => _appConfig.SettingsManager.TimeoutSettings;
        private ISettingsManager SettingsManager => _appConfig.SettingsManager;
        private ISecureStorage SecureStorage => _appConfig.SecureStorage;
        private DeviceInfo DeviceInfo => _appConfig.SystemInformationProvider.DeviceInfo;

        public SessionLogicFactory(AppConfiguration appConfig, StatusProvider statusProvider, IVpnDriver vpnDriver, ProviderHandlerFactory providerHandlerFactory, IVersionUpdateLogic versionUpdateLogic, UntrustedClaimsHandler untrustedClaimsHandler, ClientType clientType, bool isAlwaysOnClient, ITokenProvider singleInstanceTokenProvider = null, SessionDetailsHandler singleInstanceSessionDetailsHandler = null)
        {
            _appConfig = appConfig;
            _statusProvider = statusProvider;
            _vpnDriver = vpnDriver;
            _providerHandlerFactory = providerHandlerFactory;
            _versionUpdateLogic = versionUpdateLogic;
            _untrustedClaimsHandler = untrustedClaimsHandler;
            _clientType = clientType;
            _isAlwaysOnClient = isAlwaysOnClient;
            _singleInstanceTokenProvider = singleInstanceTokenProvider;
            _singleInstanceSessionDetailsHandler = singleInstanceSessionDetailsHandler;
        }

        /// <summary>
        /// Unless single-instance objects were given, each session gets its own token provider and
        /// session details handler, so tokens do not leak between profiles.
        /// </summary>
        public SessionLogic Create(Profile profile, bool shouldAutoLogin)
        {
            var tokenProvider = _singleInstanceTokenProvider ?? new TokenProvider();
            var sessionDetailsHandler = _singleInstanceSessionDetailsHandler ?? new SessionDetailsHandler();
            var actionCenter = new ActionCenter(_appConfig.ShortcutHandler);
            // The certificate provider, controller API and login API in one session all share the
            // same token provider, so a token obtained at login is the one the connected logic
            // uses.
            var certificateProvider = new CertificateProvider(SecureStorage, tokenProvider);
            var controllerApi = new ControllerApi(SecureStorage, certificateProvider, tokenProvider, _untrustedClaimsHandler, DeviceInfo, TimeoutSettings.ConnectionTimeout, TimeoutSettings.DeviceClaimsUpdateInterval);
            var controllerLoginApi = new ControllerLoginApi(controllerApi, certificateProvider, SecureStorage, tokenProvider);
            var loginLogicFactory = new LoginLogicFactory(new LoginHandlerFactory(_providerHandlerFactory, _statusProvider, SettingsManager, SecureStorage, controllerLoginApi, _appConfig.FIDO2Communication));
            var connectedLogicFactory = new ConnectedLogicFactory(tokenProvider, certificateProvider,controllerApi,  _untrustedClaimsHandler, actionCenter, _statusProvider, _appConfig, _vpnDriver, _providerHandlerFactory, sessionDetailsHandler, _appConfig.SettingsManager.IsService, _isAlwaysOnClient, _appConfig.SettingsManager.IsWeb);

            // SSO behaviour turns on only for the Sso client type.
            return new SessionLogic(actionCenter, profile, tokenProvider, loginLogicFactory, connectedLogicFactory, _appConfig, _versionUpdateLogic, _statusProvider, sessionDetailsHandler, certificateProvider, shouldAutoLogin, _clientType == ClientType.Sso);
        }
    }
}
