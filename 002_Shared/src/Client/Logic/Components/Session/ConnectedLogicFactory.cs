using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.Session
{
    /// <summary>
    /// Builds the logics of a session's connected phase. One factory serves one session, so all of
    /// them share its token provider, certificate provider, controller API and action center.
    /// </summary>
    public class ConnectedLogicFactory
    {
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ControllerApi _controllerApi;
        private readonly UntrustedClaimsHandler _untrustedClaimsHandler;
        private readonly ActionCenter _actionCenter;
        private readonly StatusProvider _statusProvider;
        private readonly AppConfiguration _appConfig;
        private readonly IVpnDriver _vpnDriver;
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly SessionDetailsHandler _sessionDetailsHandler;
        private readonly bool _isService;
        private readonly bool _isAlwaysOnClient;
        private readonly bool _isWeb;

        public ConnectedLogicFactory(ITokenProvider tokenProvider, ICertificateProvider certificateProvider, ControllerApi controllerApi,
            UntrustedClaimsHandler untrustedClaimsHandler, ActionCenter actionCenter, StatusProvider statusProvider, AppConfiguration appConfig,
            IVpnDriver vpnDriver, ProviderHandlerFactory providerHandlerFactory, SessionDetailsHandler sessionDetailsHandler,
            bool isService, bool isAlwaysOnClient, bool isWeb)
        {
            _tokenProvider = tokenProvider;
            _certificateProvider = certificateProvider;
            _controllerApi = controllerApi;
            _untrustedClaimsHandler = untrustedClaimsHandler;
            _actionCenter = actionCenter;
            _statusProvider = statusProvider;
            _appConfig = appConfig;
            _vpnDriver = vpnDriver;
            _providerHandlerFactory = providerHandlerFactory;
            _sessionDetailsHandler = sessionDetailsHandler;
            _isService = isService;
            _isAlwaysOnClient = isAlwaysOnClient;
            _isWeb = isWeb;
        }

        public SiteStatusProvider CreateSiteStatusProvider(LoginData loginData)
        {
            return new SiteStatusProvider(loginData.ControllerUrl, _tokenProvider, _certificateProvider, _isAlwaysOnClient);
        }

        /// <summary>
        /// The web client has no network of its own to watch.
        /// </summary>
        public IDeviceNetworkLogic CreateDeviceNetworkLogic(SiteStatusProvider siteStatusProvider)
        {
            if (_isWeb)
            {
                return new NullDeviceNetworkLogic();
            }

            return new DeviceNetworkLogic(_tokenProvider, siteStatusProvider, _appConfig.TrustedNetworkChecker, _appConfig.NetworkAdapterFilter);
        }

        public VpnDriverLogic CreateVpnDriverLogic(SiteStatusProvider siteStatusProvider)
        {
            var vpnDriverLogic = new VpnDriverLogic(_vpnDriver, TimeoutSettings.CreateBackoffTimeout(), siteStatusProvider, _certificateProvider);
            vpnDriverLogic.OnVpnStatusUpdated += _sessionDetailsHandler.OnNewVpnStatus;
            return vpnDriverLogic;
        }

        public UserActionLifeCycleLogic CreateUserActionLifeCycleLogic(LoginData loginData)
        {
            return new UserActionLifeCycleLogic(loginData.IdentityProvider, _actionCenter, _statusProvider, _controllerApi,
                _untrustedClaimsHandler, _providerHandlerFactory, _appConfig.FIDO2Communication, _tokenProvider);
        }

        /// <summary>
        /// Gateways are reached through the VPN driver's control channel, one text channel per site.
        /// </summary>
        public SitesLogic CreateSitesLogic(ITokenProvider tokenProvider, UserActionLifeCycleLogic userActionLifeCycleLogic, SiteStatusProvider siteStatusProvider)
        {
            var gatewayLogicFactory = new GatewayLogicFactory(new VpnDriverTextCommunicationFactory(_vpnDriver), tokenProvider,
                _untrustedClaimsHandler, siteStatusProvider, userActionLifeCycleLogic);
            return new SitesLogic(gatewayLogicFactory, _appConfig.SettingsManager.TimeoutSettings.GatewayLogoutTimeout);
        }

        public ClientAppLogic CreateClientAppLogic(ITokenProvider tokenProvider, SitesLogic sitesLogic, UserActionLifeCycleLogic userActionLifeCycleLogic)
        {
            return new ClientAppLogic(sitesLogic, userActionLifeCycleLogic, _actionCenter, tokenProvider);
        }

        public ControllerLogic CreateControllerLogic(LoginData loginData, UserActionLifeCycleLogic userActionLifeCycleLogic, SiteStatusProvider siteStatusProvider)
        {
            return new ControllerLogic(_isService, loginData.ControllerUrl, loginData.IdentityProvider, _controllerApi,
                userActionLifeCycleLogic, _tokenProvider, _certificateProvider, siteStatusProvider);
        }

        /// <summary>
        /// A service runs without a user at the device, so it never signs out for idleness.
        /// </summary>
        public IClientIdleLogic CreateClientIdleLogic()
        {
            if (_isService)
            {
                return new NullClientIdleLogic();
            }

            return new ClientIdleLogic(_controllerApi, _appConfig.SystemInformationProvider);
        }
    }
}
