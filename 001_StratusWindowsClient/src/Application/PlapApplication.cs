using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.Provider;
using Shared.Cryptography;
using Shared.Debug;
using Shared.DeviceNetwork;
using Shared.Service.Interfaces;
using Stratus.WindowsClient.Application.Interfaces;
using Stratus.WindowsClient.Migration;
using Stratus.WindowsClient.Plap;
using Stratus.WindowsClient.Plap.Configuration;
using Stratus.WindowsClient.Plap.Factory;
using Stratus.WindowsClient.Plap.Login;
using Stratus.WindowsClient.Script;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.SystemInformation;
using Stratus.WindowsClient.SystemInformation.DeviceId;
using Stratus.WindowsClient.Updater;
using Windows.Shared.Logs;
using Windows.Shared.Pipe;
using Windows.Shared.Resources;
using Windows.Shared.Service;
using Windows.Shared.SettingsManagement;


namespace Stratus.WindowsClient.Application
{
    /// <summary>
    /// Pre-logon access mode: the service runs before user sign-in and starts the UI inside the
    /// login context.
    /// </summary>
    public class PlapApplication : IWindowsApplication
    {
        /// <summary>
        /// Set only by CreateConfiguration, so Start must run after it.
        /// </summary>
        private string _uiPath;
        private readonly string _clientPath;
        private ServiceSettingsManager _settingsManager;

        public PlapApplication()
        {
            // A null value here is passed on to the shortcut launcher and the login contexts
            // without a check.
            _clientPath = RegistryManager.ReadRegValue(RegistryQueries.RegistryApplicationServiceExecutable);
        }

        public void SetupLog(LogLevel parsedLogLevel)
        {
            // The file logger is set before the registry read, unlike the headless application, so
            // output from that read reaches the file.
            Log.Level = parsedLogLevel;
            Log.Logger = new FileLog(ProgramPaths.GetProgramDataPath("Evsatix"), "service");
            if (LogUtil.ReadLogLevelRegistry(out var logLevel))
            {
                Log.Level = logLevel;
            }
        }

        public bool UpgradeRequired() => true;

        public void PreMigration() => MigrationShared.RunMigrationPre(MigrateType.System);

        public void PostMigration() => MigrationShared.RunMigrationPost(MigrateType.System);

        public WindowsLogicConfiguration CreateConfiguration()
        {
            _uiPath = RegistryManager.ReadRegValue(RegistryQueries.RegistryApplicationUiExecutable);
            if (string.IsNullOrEmpty(_uiPath))
            {
                // Waits before failing, so a service manager that restarts on failure does not
                // loop tightly.
                Thread.Sleep(5000);
                throw new ApplicationException("Could not locate UI install path");
            }

            var scriptHandlers = new List<ScriptExtensionHandler>
            {
                new PowerShellScriptExtension(),
                new VbScriptExtension()
            };

            var keychain = new Keychain("EvsaTixService:");
            // Same keychain prefix and certificate store as the headless mode, but with storage
            // specific to this mode.
            var secureStorage = new PlapSecureStorage(new CertificateManager("Evsatix"), keychain);
            _settingsManager = new ServiceSettingsManager(secureStorage, keychain);

            var clientCommunication = new PipeClientFactory("evsatixdriver", _settingsManager.TimeoutSettings.ConnectionTimeout);
            var tokenProvider = new TokenProvider();
            var sessionDetailsHandler = new SessionDetailsHandler();

            var configuration = new AppConfiguration(_settingsManager, secureStorage)
            {
                NetworkAdapterFilter = new WindowsAdapterFilter(),
                ShortcutHandler = new PlapShortcutLauncher(_clientPath),
                SystemInformationProvider = new SystemInformationProvider(new RegistryFirstRetriever()),
                DemandClaimProvider = new OnDemandClaimProvider(),
                DeviceScriptHandler = new DeviceScriptHandler(_settingsManager, scriptHandlers),
                CreateUntrustedClaimsHandler =
                    (StatusProvider provider, AppConfiguration config, int timeout, ClientType _) =>
                        new PlapUntrustedClaimsHandler(provider, config, timeout, tokenProvider)
            };

            var versionUpdateLogic = new WindowsPlapVersionUpdateLogic();
            // The last argument is false, so always-on mode is never enabled in this mode.
            var logicFactory = LogicFactory.SingleProfile(configuration, tokenProvider, sessionDetailsHandler, clientCommunication, versionUpdateLogic, ClientType.Sso, false);

            // No SessionDetailsHandler is set here, unlike the headless configuration.
            var config = new WindowsLogicConfiguration
            {
                AppConfiguration = configuration,
                LogicFactory = logicFactory,
                ConfiguratorManager = _settingsManager,
                SecureStorage = secureStorage
            };

            return config;
        }

        public bool CheckUpdateAvailable(IVersionUpdateLogic updateLogic) => false;

        public int Start(WindowsLogicConfiguration windowsConfig)
        {
            var statusProvider = windowsConfig.LogicFactory.StatusProvider;

            // The handler is cast with as, so it is null if the factory built a different type.
            // The {0} in the pipe name is filled in per session.
            var pipeListenerFactory = new PlapPipeServiceListenerFactory(false, windowsConfig.LogicFactory.EmpowerLiveAppFactory, windowsConfig.LogicFactory.UntrustedClaimsHandler as PlapUntrustedClaimsHandler, "evsatix.plap.ui.{0}");
            var userLoginContextFactory = new UserLoginContextFactory(pipeListenerFactory, _uiPath, _clientPath);
            // Uses _settingsManager, so CreateConfiguration must have run before this.
            var userLoginContextHandler = new UserLoginContextHandler(statusProvider, userLoginContextFactory, _settingsManager);

            var pipeAccessRules = new List<PipeAccessRule>
            {
                PipeServerFactory.AdminAccessRule
            };

            // Create service plap server and pipe
            var service = new PlapService(
                statusProvider,
                windowsConfig.ConfiguratorManager,
                new PipeServerFactory("evsatix.plap.service", pipeAccessRules, "evsatix.plap.service"),
                windowsConfig.LogicFactory, userLoginContextHandler);

            // Start service
            WindowsService.Start(new PlapWindowsService(service, userLoginContextHandler));
            // Reached after WindowsService.Start returns; 0 is the exit code.
            return ExitCodes.Success;
        }
    }
}
