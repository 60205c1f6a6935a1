using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.TunnelProtocol;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Oidc;
using Shared.TrustedNetwork;
using Shared.App.Client.Logic.Components.Ui;
using Shared.App.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.App.Platform.Network.Interfaces.PAL;
using Shared.Client.Common;
using Shared.Client.Common.IdentityProvider;
using Shared.Client.Common.Resources;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Common;
using Shared.Client.Logic.Components.Ui.IdentityProvider;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.TrustedNetwork;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Profile;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Logic.Types;
using Shared.Service;
using Shared.Service.Business.CommonClientTypes;
using Shared.Service.Interfaces;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Login.Provider.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.Logic.Components.Ui.Snx;
using Shared.Client.Logic.Components.AutoUpdate.States;

namespace Shared.Client.Logic
{
    /// <summary>
    /// Builds the shared services once: tokens, certificates, controller API and session details.
    /// It hands the same instances to every per-session factory, so all logic sees one token and
    /// certificate state.
    /// </summary>
    public class LogicFactory
    {
        private readonly AppConfiguration _appConfig;
        private TimeoutSettings TimeoutSettings => _appConfig.SettingsManager.TimeoutSettings;
        private ISettingsManager SettingsManager => _appConfig.SettingsManager;
        private ISecureStorage SecureStorage => _appConfig.SecureStorage;
        private readonly ActionCenter _actionCenter;
        private readonly ICertificateProvider _certificateProvider;
        private readonly IVersionUpdateLogic _versionUpdateLogic;

        public SessionDetailsHandler SessionDetailsHandler { get; }

        private readonly SetupLogic _setupLogic;
        private readonly LoginLogicFactory _loginLogicFactory;
        private readonly VpnDriverLogicFactory _vpnDriverLogicFactory;
        private readonly UserActionLogicFactory _userActionLogicFactory;
        private readonly ControllerLogicFactory _controllerLogicFactory;
        private readonly SitesLogicFactory _sitesLogicFactory;
        private readonly SiteStatusProviderFactory _siteStatusProviderFactory;
        private readonly ClientIdleLogicFactory _clientIdleLogicFactory;
        private readonly ClientAppsFactory _clientAppsFactory;
        private readonly TrustedNetworkLogicFactory _trustedNetworkLogicFactory;
        public EmpowerLiveAppFactory EmpowerLiveAppFactory { get; }

        public UntrustedClaimsHandler UntrustedClaimsHandler { get; }
        public ITokenProvider TokenProvider { get; }

        /// <summary>
        /// Lite client that takes an existing VPN driver and uses a default provider handler
        /// factory built from the action center and secure storage.
        /// </summary>
        public static LogicFactory Proxy(AppConfiguration appConfig, 
            IVpnDriver vpnDriver, 
            ActionCenter actionCenter, 
            IVersionUpdateLogic versionUpdateLogic)
        {
            return Proxy(appConfig, vpnDriver, actionCenter, versionUpdateLogic, new ProviderHandlerFactory(actionCenter, appConfig.SecureStorage));
        }

        public static LogicFactory Proxy(AppConfiguration appConfig,
            IVpnDriver vpnDriver,
            ActionCenter actionCenter,
            IVersionUpdateLogic versionUpdateLogic,
            ProviderHandlerFactory providerHandlerFactory)
        {
            var logicFactory = new LogicFactory(
                appConfig,
                vpnDriver,
                actionCenter,
                versionUpdateLogic,
                providerHandlerFactory,
                ClientType.Lite);

            return logicFactory;
        }

        /// <summary>
        /// Mobile builds use a full client with version updates turned off.
        /// </summary>
        public static LogicFactory Mobile(AppConfiguration appConfig, IVpnDriver vpnDriver, ActionCenter actionCenter,
            ProviderHandlerFactory providerHandlerFactory)
        {
            var versionUpdateLogic = new NullVersionUpdateLogic();
            var logicFactory = new LogicFactory(appConfig, vpnDriver, actionCenter, versionUpdateLogic, providerHandlerFactory, ClientType.Full);

            return logicFactory;
        }

        /// <summary>
        /// Web builds create their own VPN driver over text communication and also turn version
        /// updates off.
        /// </summary>
        public static LogicFactory Web(AppConfiguration appConfig, ITextCommunicationFactory textCommunicationFactory, ActionCenter actionCenter, ProviderHandlerFactory providerHandlerFactory)
        {
            var vpnDriver = CreateDefaultVpnDriver(textCommunicationFactory, appConfig.PlatformTools);
            var versionUpdateLogic = new NullVersionUpdateLogic();
            var logicFactory = new LogicFactory(appConfig, vpnDriver, actionCenter, versionUpdateLogic, providerHandlerFactory, ClientType.Web);

            return logicFactory;
        }

        public static LogicFactory WindowsFull(AppConfiguration appConfig,
            ITextCommunicationFactory textCommunicationFactory, 
            ActionCenter actionCenter, 
            IVersionUpdateLogic updateLogic,
            ProviderHandlerFactory providerHandlerFactory,
            ClientType clientType)
        {
            var vpnDriver = CreateDefaultVpnDriver(textCommunicationFactory, appConfig.PlatformTools);
            var logicFactory = new LogicFactory(appConfig, vpnDriver, actionCenter, updateLogic, providerHandlerFactory, clientType);

            return logicFactory;
        }

        /// <summary>
        /// Pause messages from the driver set the platform pause flag. Any status change clears it,
        /// so a stale pause never outlives the next driver status.
        /// </summary>
        private static IVpnDriver CreateDefaultVpnDriver(ITextCommunicationFactory communicationFactory, IPlatformTools platformTools)
        {
            var vpnDriverCommunication = new VpnDriverCommunication(communicationFactory);
            vpnDriverCommunication.OnPauseOrResumeReceived += (bool pause) => platformTools.Pause = pause;
            vpnDriverCommunication.OnStatusChanged += (status) => platformTools.Pause = false;
            return new Components.VpnDriver.VpnDriver(vpnDriverCommunication);
        }

        /// <summary>
        /// Public entry point that builds the default VPN driver and provider handler factory, then
        /// delegates to the private constructor.
        /// </summary>
        public LogicFactory(
            AppConfiguration appConfig,
            ITextCommunicationFactory textCommunicationFactory,
            ActionCenter actionCenter,
            IVersionUpdateLogic updateLogic,
            ClientType clientType,
            bool isAlwaysOnClient = false
        ) : this(appConfig, CreateDefaultVpnDriver(textCommunicationFactory, appConfig.PlatformTools), actionCenter, updateLogic, new ProviderHandlerFactory(actionCenter, appConfig.SecureStorage), clientType, isAlwaysOnClient) { }

        private LogicFactory(
            AppConfiguration appConfig, 
            IVpnDriver vpnDriver, 
            ActionCenter actionCenter, 
            IVersionUpdateLogic versionUpdateLogic, 
            ProviderHandlerFactory providerHandlerFactory, 
            ClientType clientType,
            bool isAlwaysOnClient = false
        )
        {
            _appConfig = appConfig;
            _actionCenter = actionCenter;
            _versionUpdateLogic = versionUpdateLogic;

            // The token provider must exist before everything below, since almost every component
            // takes it.
            TokenProvider = new TokenProvider();

            SessionDetailsHandler = new SessionDetailsHandler();
            // Session details follow claims, entitlement tokens, expiry and suspend/resume events,
            // so subscribe before any token can arrive.
            TokenProvider.OnClaimsTokenUpdated += SessionDetailsHandler.OnNewClaimsToken;
            TokenProvider.OnClaimsTokenExpired += SessionDetailsHandler.OnClaimsTokenExpired;
            TokenProvider.OnEntitlementTokensUpdated += SessionDetailsHandler.OnNewEntitlementTokens;
            _actionCenter.OnSuspend += SessionDetailsHandler.OnSuspend;
            _actionCenter.OnResume += SessionDetailsHandler.OnResume;
            // The untrusted-claims handler comes from a configurable delegate so each platform can
            // supply its own. It gets the script-run timeout from settings.
            UntrustedClaimsHandler = appConfig.CreateUntrustedClaimsHandler.Invoke(actionCenter, appConfig, this.TimeoutSettings.RunScriptTimeout, TokenProvider, clientType);

            // Certificate provider shared by the controller API, VPN driver, sites status and
            // controller logic.
            _certificateProvider = new CertificateProvider(appConfig.SecureStorage, TokenProvider);

            var deviceId = appConfig.SystemInformationProvider.DeviceInfo;

            // One controller API instance is reused by login, user actions, controller logic, site
            // status and idle logic.
            var controllerApi = new ControllerApi(SecureStorage, _certificateProvider, TokenProvider, UntrustedClaimsHandler, 
                deviceId, this.TimeoutSettings.ConnectionTimeout, this.TimeoutSettings.DeviceClaimsUpdateInterval);

            var controllerLoginApi = new ControllerLoginApi(controllerApi, _certificateProvider, SecureStorage, TokenProvider);

            
            // Setup logic works through the login API. It is held here so every BusinessLogic
            // built by this factory uses the same instance.
            _setupLogic = new SetupLogic(SettingsManager, SecureStorage, controllerLoginApi);

            var loginHandlerFactory = new LoginHandlerFactory(providerHandlerFactory, appConfig.SettingsManager, appConfig.SecureStorage, actionCenter, controllerLoginApi, appConfig.FIDO2Communication);
            _loginLogicFactory = new LoginLogicFactory(loginHandlerFactory);

            _vpnDriverLogicFactory = new VpnDriverLogicFactory(vpnDriver, _certificateProvider, this.SessionDetailsHandler);

            _userActionLogicFactory = new UserActionLogicFactory(actionCenter, controllerApi, UntrustedClaimsHandler, providerHandlerFactory, appConfig.FIDO2Communication, TokenProvider);

            _controllerLogicFactory = new ControllerLogicFactory(SettingsManager.IsService, controllerApi, TokenProvider, _certificateProvider);

            _sitesLogicFactory = new SitesLogicFactory(vpnDriver, appConfig.SettingsManager.TimeoutSettings, TokenProvider, UntrustedClaimsHandler);

            _siteStatusProviderFactory = new SiteStatusProviderFactory(TokenProvider, _certificateProvider, controllerApi, isAlwaysOnClient);

            _clientIdleLogicFactory = new ClientIdleLogicFactory(SettingsManager.IsService, controllerApi, _appConfig.SystemInformationProvider);

            _clientAppsFactory = new ClientAppsFactory(_actionCenter, TokenProvider);

            _trustedNetworkLogicFactory = new TrustedNetworkLogicFactory(TokenProvider, _appConfig.TrustedNetworkChecker, SessionDetailsHandler);

            // Live apps behave differently only for the Web client type.
            EmpowerLiveAppFactory = new EmpowerLiveAppFactory(_actionCenter, SessionDetailsHandler, clientType == ClientType.Web);
        }

        /// <summary>
        /// Each call builds a new BusinessLogic over the same shared factories and services.
        /// </summary>
        public BusinessLogic CreateBusinessLogic(bool waitForReady = true, bool isPlap = false)
        {
            return new BusinessLogic(_loginLogicFactory, _vpnDriverLogicFactory, _userActionLogicFactory,
                _controllerLogicFactory, _sitesLogicFactory, _siteStatusProviderFactory, _clientIdleLogicFactory, _clientAppsFactory, _trustedNetworkLogicFactory, _setupLogic,
                _appConfig, _versionUpdateLogic, TokenProvider, SessionDetailsHandler, _actionCenter, _certificateProvider, waitForReady, isPlap);
        }
    }

    public class LoginLogicFactory
    {
        private readonly LoginHandlerFactory _loginHandlerFactory;

        public LoginLogicFactory(LoginHandlerFactory loginHandlerFactory)
        {
            _loginHandlerFactory = loginHandlerFactory;
        }

        public LoginLogic Create(LoginData loginData, bool autoLogin, bool keepActionData = false)
        {
            return new LoginLogic(_loginHandlerFactory, loginData, autoLogin, keepActionData);
        }
    }

    public class VpnDriverLogicFactory
    {
        private readonly IVpnDriver _vpnDriver;
        private readonly ICertificateProvider _certificateProvider;
        private readonly SessionDetailsHandler _sessionDetailsHandler;

        public VpnDriverLogicFactory(IVpnDriver vpnDriver, ICertificateProvider certificateProvider, SessionDetailsHandler sessionDetailsHandler)
        {
            _vpnDriver = vpnDriver;
            _certificateProvider = certificateProvider;
            _sessionDetailsHandler = sessionDetailsHandler;
        }

        public VpnDriverLogic Create(ISiteStatusProvider siteStatusProvider)
        {
            // Each driver logic gets its own backoff timeout, while the driver and certificate
            // provider are shared. Its VPN status updates feed the session details.
            var vpnDriverLogic = new VpnDriverLogic(_vpnDriver, TimeoutSettings.CreateBackoffTimeout(), siteStatusProvider, _certificateProvider);
            vpnDriverLogic.OnVpnStatusUpdated += _sessionDetailsHandler.OnNewVpnStatus;

            return vpnDriverLogic;
        }
    }

    public class UserActionLogicFactory
    {
        private readonly ActionCenter _actionCenter;
        private readonly IRemedyActionHandler _actionHandler;
        private readonly UntrustedClaimsHandler _untrustedClaimsHandler;
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly FIDO2.IFIDO2Communication _fido2Communication;
        private readonly ITokenProvider _tokenProvider;

        public UserActionLogicFactory(ActionCenter actionCenter, IRemedyActionHandler actionHandler, 
            UntrustedClaimsHandler untrustedClaimsHandler, 
            ProviderHandlerFactory providerHandlerFactory,
            FIDO2.IFIDO2Communication fido2Communication,
            ITokenProvider tokenProvider)
        {
            _actionCenter = actionCenter;
            _actionHandler = actionHandler;
            _untrustedClaimsHandler = untrustedClaimsHandler;
            _providerHandlerFactory = providerHandlerFactory;
            _fido2Communication = fido2Communication;
            _tokenProvider = tokenProvider;
        }

        /// <summary>
        /// Builds user-action handling bound to one identity provider.
        /// </summary>
        public UserActionLifeCycleLogic Create(IdentityProvider identityProvider)
        {
            var userActionLifeCycleLogic = new UserActionLifeCycleLogic(identityProvider, _actionCenter, _actionHandler, _untrustedClaimsHandler, _providerHandlerFactory, _fido2Communication, _tokenProvider);
                
            return userActionLifeCycleLogic;
        }
    }
    
    public class ClientAppsFactory
    {
        private readonly ActionCenter _actionCenter;
        private readonly ITokenProvider _tokenProvider;

        public ClientAppsFactory(ActionCenter actionCenter, ITokenProvider tokenProvider)
        {
            _actionCenter = actionCenter;
            _tokenProvider = tokenProvider;
        }

        public ClientAppLogic Create(IClientAppSourcesProvider appSourcesProvider, IUserActionInteractionProvider userActionInteractionProvider)
        {
            var userActionLifeCycleLogic = new ClientAppLogic(appSourcesProvider, userActionInteractionProvider, _actionCenter, _tokenProvider);

            return userActionLifeCycleLogic;
        }
    }

    public class ControllerLogicFactory
    {
        private readonly bool _isService;
        private readonly ControllerApi _controllerApi;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;

        public ControllerLogicFactory(bool isService, ControllerApi controllerApi, ITokenProvider tokenProvider, ICertificateProvider certificateProvider)
        {
            _isService = isService;
            _controllerApi = controllerApi;
            _tokenProvider = tokenProvider;
            _certificateProvider = certificateProvider;
        }

        public ControllerLogic Create(LoginData loginData, UserActionLifeCycleLogic userActionLifeCycleLogic, ISiteStatusProvider siteStatusProvider)
        {
            // The controller URL and identity provider come from the login data, so one controller
            // logic serves one login.
            var controllerLogic = new ControllerLogic(_isService, loginData.ControllerUrl, loginData.IdentityProvider, 
                _controllerApi, userActionLifeCycleLogic, _tokenProvider, _certificateProvider, siteStatusProvider);

            return controllerLogic;
        }
    }

    public class SitesLogicFactory
    {
        private readonly IVpnDriver _vpnDriver;
        private readonly TimeoutSettings _timeoutSettings;
        private readonly ITokenProvider _tokenProvider;
        private readonly UntrustedClaimsHandler _untrustedClaimsHandler;

        public SitesLogicFactory(IVpnDriver vpnDriver, TimeoutSettings timeoutSettings, ITokenProvider tokenProvider, UntrustedClaimsHandler untrustedClaimsHandler)
        {
            _vpnDriver = vpnDriver;
            _timeoutSettings = timeoutSettings;
            _tokenProvider = tokenProvider;
            _untrustedClaimsHandler = untrustedClaimsHandler;
        }

        public SitesLogic Create(ISiteStatusProvider siteStatusProvider, IRemedyConsumer remedyConsumer)
        {
            // Gateways talk through the VPN driver using text messages. The logout wait comes from
            // the gateway logout timeout setting.
            var gatewayLogicFactory = new GatewayLogicFactory(new VpnDriverTextCommunicationFactory(_vpnDriver), _tokenProvider, _untrustedClaimsHandler, siteStatusProvider, remedyConsumer);
            var sitesLogic = new SitesLogic(gatewayLogicFactory, _timeoutSettings.GatewayLogoutTimeout);

            return sitesLogic;
        }
    }

    public class SiteStatusProviderFactory
    {
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ControllerApi _controllerApi;
        private readonly bool _isAlwaysOnClient;

        public SiteStatusProviderFactory(ITokenProvider tokenProvider, ICertificateProvider certificateProvider, ControllerApi controllerApi, bool isAlwaysOnClient)
        {
            _tokenProvider = tokenProvider;
            _certificateProvider = certificateProvider;
            _controllerApi = controllerApi;
            _isAlwaysOnClient = isAlwaysOnClient;
        }

        public SiteStatusProvider Create(LoginData loginData)
        {
            // Site status is tied to the controller URL of this login.
            var siteStatusProvider = new SiteStatusProvider(loginData.ControllerUrl, 
                _tokenProvider, _certificateProvider, _controllerApi, _isAlwaysOnClient);

            return siteStatusProvider;
        }
    }

    public class ClientIdleLogicFactory
    {
        private readonly bool _isService;
        private readonly ControllerApi _controllerApi;

        private readonly DeviceClaims.Interfaces.ISystemInformationProvider _systemInformationProvider;

        public ClientIdleLogicFactory(bool isService, ControllerApi controllerApi, DeviceClaims.Interfaces.ISystemInformationProvider systemInformationProvider)
        {
            _isService = isService;
            _controllerApi = controllerApi;
            _systemInformationProvider = systemInformationProvider;
        }

        public IClientIdleLogic Create()
        {
            // When running as a service, a null idle logic is used, so no client-idle handling
            // happens there.
            if (_isService)
            {
                return new NullClientIdleLogic();
            }

            return new ClientIdleLogic(_controllerApi, _systemInformationProvider);
        }
    }

    public class TrustedNetworkLogicFactory
    {
        private readonly ITokenProvider _tokenProvider;
        private readonly ITrustedNetworkChecker _trustedNetworkChecker;
        private readonly SessionDetailsHandler _sessionDetailsHandler;

        public TrustedNetworkLogicFactory(ITokenProvider tokenProvider, ITrustedNetworkChecker trustedNetworkChecker, SessionDetailsHandler sessionDetailsHandler)
        {
            _tokenProvider = tokenProvider;
            _trustedNetworkChecker = trustedNetworkChecker;
            _sessionDetailsHandler = sessionDetailsHandler;
        }

        /// <summary>
        /// Suspend and resume from trusted-network logic are forwarded to session details, the same
        /// way as the action center's events.
        /// </summary>
        public TrustedNetworkLogic Create(SiteStatusProvider siteStatusProvider)
        {
            var trustedNetworkLogic = new TrustedNetworkLogic(_tokenProvider, siteStatusProvider, _trustedNetworkChecker);
            trustedNetworkLogic.OnSuspend += _sessionDetailsHandler.OnSuspend;
            trustedNetworkLogic.OnResume += _sessionDetailsHandler.OnResume;

            return trustedNetworkLogic;
        }
    }

    public class EmpowerLiveAppFactory
    {
        private readonly ActionCenter _actionCenter;
        private readonly SessionDetailsHandler _sessionDetailsHandler;
        private readonly bool _isWeb;

        public EmpowerLiveAppFactory(ActionCenter actionCenter, SessionDetailsHandler sessionDetailsHandler, bool isWeb)
        {
            _actionCenter = actionCenter;
            _sessionDetailsHandler = sessionDetailsHandler;
            _isWeb = isWeb;
        }

        public EmpowerLiveApp Create(Base.Stream.Interfaces.ITextMessageCommunication communication, bool isMainConnection) => new EmpowerLiveApp(communication, _actionCenter, _sessionDetailsHandler, isMainConnection, _isWeb);
    }
}
