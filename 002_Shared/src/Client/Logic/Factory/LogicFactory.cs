using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Service.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Base.Stream.Interfaces;

namespace Shared.Client.Logic.Factory
{
    /// <summary>
    /// Builds the shared objects for one client install and hands out business logic. One status
    /// provider and one untrusted claims handler are created here and shared by the setup and
    /// session factories.
    /// </summary>
    public class LogicFactory
    {
        private readonly AppConfiguration _appConfig;
        private readonly SetupLogicFactory _setupLogicFactory;
        private readonly SessionLogicFactory _sessionLogicFactory;

        public readonly EmpowerLiveAppFactory EmpowerLiveAppFactory;
        public readonly UntrustedClaimsHandler UntrustedClaimsHandler;
        public readonly StatusProvider StatusProvider;

        /// <summary>
        /// Proxy installs use the Lite client type and a provider handler factory backed by the
        /// app's secure storage.
        /// </summary>
        public static LogicFactory Proxy(AppConfiguration appConfig, IVpnDriver vpnDriver, IVersionUpdateLogic versionUpdateLogic)
        {
            return Proxy(appConfig, vpnDriver, versionUpdateLogic,
                new ProviderHandlerFactory(appConfig.SecureStorage));
        }

        public static LogicFactory Proxy(AppConfiguration appConfig, IVpnDriver vpnDriver, IVersionUpdateLogic versionUpdateLogic, ProviderHandlerFactory providerHandlerFactory)
        {
            return new LogicFactory(appConfig, vpnDriver, versionUpdateLogic, providerHandlerFactory, DeviceClaims.ClientType.Lite);
        }
        /// <summary>
        /// Mobile has no version update logic. A caller can pass its own status provider so that it
        /// shares state with objects the caller already holds.
        /// </summary>
        public static LogicFactory Mobile(AppConfiguration appConfig, IVpnDriver vpnDriver, ProviderHandlerFactory providerHandlerFactory, StatusProvider statusProvider = null)
        {
            return new LogicFactory(appConfig, vpnDriver, new NullVersionUpdateLogic(), providerHandlerFactory, DeviceClaims.ClientType.Full, statusProvider);
        }

        /// <summary>
        /// Web always uses the default driver over the given text channel. It also takes
        /// single-instance token and session details, so every session from this factory shares
        /// them.
        /// </summary>
        public static LogicFactory Web(AppConfiguration appConfig, ITextCommunicationFactory textCommunicationFactory, ProviderHandlerFactory providerHandlerFactory, ITokenProvider tokenProvider, SessionDetailsHandler sessionDetailsHandler, StatusProvider statusProvider)
        {
            return new LogicFactory(appConfig, CreateDefaultVpnDriver(textCommunicationFactory, appConfig.PlatformTools), new NullVersionUpdateLogic(), providerHandlerFactory, DeviceClaims.ClientType.Web, statusProvider,false, tokenProvider, sessionDetailsHandler);
        }

        public static LogicFactory WindowsFull(AppConfiguration appConfig, ITextCommunicationFactory textCommunicationFactory, IVersionUpdateLogic updateLogic, ProviderHandlerFactory providerHandlerFactory, ClientType clientType)
        {
            return new LogicFactory(appConfig, CreateDefaultVpnDriver(textCommunicationFactory, appConfig.PlatformTools), updateLogic, providerHandlerFactory, clientType);
        }

        /// <summary>
        /// Single-profile installs pass one token provider and one session details handler. Every
        /// session and the setup factory then reuse them instead of making new ones per session.
        /// </summary>
        public static LogicFactory SingleProfile(AppConfiguration appConfig, ITokenProvider tokenProvider, SessionDetailsHandler sessionDetailsHandler, ITextCommunicationFactory textCommunicationFactory, IVersionUpdateLogic updateLogic, ClientType clientType, bool isAlwaysOnClient)
        {
            return new LogicFactory(appConfig, CreateDefaultVpnDriver(textCommunicationFactory, appConfig.PlatformTools), updateLogic, new ProviderHandlerFactory(appConfig.SecureStorage), clientType, null ,isAlwaysOnClient, tokenProvider, sessionDetailsHandler);
        }

        /// <summary>
        /// Make a logic factory that uses a default VpnDriver, as well as default authentication, to be created from a BusinessLogic
        /// rather than explicitly set in the constructor.
        /// </summary>
        /// <param name="appConfig">Configuration aspect of the app.</param>
        public LogicFactory(AppConfiguration appConfig, ITextCommunicationFactory textCommunicationFactory, IVersionUpdateLogic updateLogic, ClientType clientType, bool isAlwaysOnClient = false)
            : this(appConfig, CreateDefaultVpnDriver(textCommunicationFactory, appConfig.PlatformTools), updateLogic, new ProviderHandlerFactory(appConfig.SecureStorage), clientType, null, isAlwaysOnClient)
        {
        }

        /// <summary>
        /// The order matters. The status provider must exist before the claims handler, and the
        /// claims handler before the session and setup factories, since each is passed into the
        /// next.
        /// </summary>
        private LogicFactory(AppConfiguration appConfig, IVpnDriver vpnDriver, IVersionUpdateLogic versionUpdateLogic, ProviderHandlerFactory providerHandlerFactory, ClientType clientType, StatusProvider statusProvider = null, bool isAlwaysOnClient = false, ITokenProvider singleInstanceTokenProvider = null, SessionDetailsHandler singleInstanceSessionDetailsHandler = null)
        {
            _appConfig = appConfig;
            // A null status provider gets a fresh one for this client type.
            StatusProvider = statusProvider ?? new StatusProvider(clientType);
            UntrustedClaimsHandler = _appConfig.CreateUntrustedClaimsHandler(StatusProvider, _appConfig,  _appConfig.SettingsManager.TimeoutSettings.RunScriptTimeout, clientType);
            _sessionLogicFactory = new SessionLogicFactory(_appConfig, StatusProvider, vpnDriver, providerHandlerFactory, versionUpdateLogic, UntrustedClaimsHandler, clientType, isAlwaysOnClient, singleInstanceTokenProvider, singleInstanceSessionDetailsHandler);
            // The setup factory gets the same single-instance token provider, so in that mode
            // setup and sessions share tokens.
            _setupLogicFactory = new SetupLogicFactory(_appConfig, UntrustedClaimsHandler, singleInstanceTokenProvider);
            // Only the Web client type marks live apps as web.
            EmpowerLiveAppFactory = new EmpowerLiveAppFactory(StatusProvider, clientType == ClientType.Web);
        }

        /// <summary>
        /// Create a business logic for the session.
        /// </summary>
        /// <param name="waitForReady"> Flag if the task needs to wait for the session logic to become ready. </param>
        public BusinessLogic CreateBusinessLogic(bool waitForReady = true)
        {
            // Each call makes a new business logic, but all of them share this factory's status
            // provider and sub-factories.
            return new BusinessLogic(StatusProvider, _setupLogicFactory, _sessionLogicFactory, _appConfig.SystemInformationProvider, _appConfig.SettingsManager, _appConfig.SecureStorage, waitForReady);
        }

        /// <summary>
        /// Wires the driver's pause signal into the platform tools.
        /// </summary>
        private static IVpnDriver CreateDefaultVpnDriver(ITextCommunicationFactory communicationFactory, IPlatformTools platformTools)
        {
            var communication = new VpnDriverCommunication(communicationFactory);
            communication.OnPauseOrResumeReceived += pause =>
            {
                platformTools.Pause = pause;
            };
            // Any status change clears the pause flag, whatever the new status is.
            communication.OnStatusChanged += (_) =>
            {
                platformTools.Pause = false;
            };
            return new VpnDriver(communication);
        }
    }

    /// <summary>
    /// Carries the shared status provider and web flag so each live app connection gets the same
    /// ones.
    /// </summary>
    public class EmpowerLiveAppFactory
    {
        private readonly StatusProvider _statusProvider;
        private readonly bool _isWeb;

        public EmpowerLiveAppFactory(StatusProvider statusProvider, bool isWeb)
        {
            _statusProvider = statusProvider;
            _isWeb = isWeb;
        }

        public EmpowerLiveApp Create(ITextMessageCommunication communication, bool isMainConnection)
        {
            return new EmpowerLiveApp(communication, _statusProvider, isMainConnection, _isWeb);
        }
    }
}
