using System.Collections.Generic;
using System.IO.Pipes;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.Provider;
using Shared.Cryptography;
using Shared.Debug;
using Shared.DeviceNetwork;
using Shared.Service.Interfaces;
using Stratus.WindowsClient.Application.Interfaces;
using Stratus.WindowsClient.Migration;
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
    /// Service mode with no UI: a system-level client that uses the admin-only pipe and optionally
    /// always-on mode.
    /// </summary>
    public class HeadlessApplication : IWindowsApplication
    {
        public void SetupLog(LogLevel parsedLogLevel)
        {
            // The command-line level is the default, and a valid registry value overrides it.
            Log.Level = parsedLogLevel;
            if (LogUtil.ReadLogLevelRegistry(out var logLevel))
            {
                Log.Level = logLevel;
            }

            // The logger is created after the level is final, so its first output already uses the
            // registry level.
            Log.Logger = new FileLog(ProgramPaths.GetProgramDataPath("Evsatix"), "service");
        }

        /// <summary>
        /// Always true, so the migration steps run on every start.
        /// </summary>
        public bool UpgradeRequired() => true;

        public void PreMigration() => MigrationShared.RunMigrationPre(MigrateType.System);
        public void PostMigration() => MigrationShared.RunMigrationPost(MigrateType.System);

        public WindowsLogicConfiguration CreateConfiguration()
        {
            var scriptHandlers = new List<ScriptExtensionHandler>
            {
                new PowerShellScriptExtension(),
                new VbScriptExtension()
            };

            // Uses the same keychain prefix and certificate store as the PLAP application, so both
            // read the same stored credentials.
            var keychain = new Keychain("EvsaTixService:");
            var secureStorage = new ServiceSecureStorage(new CertificateManager("Evsatix"), keychain);
            var configurationManager = new ServiceSettingsManager(secureStorage, keychain);
            var sessionDetailsHandler = new SessionDetailsHandler();
            var tokenProvider = new TokenProvider();
            // The driver pipe timeout comes from settings, so the settings manager must be built
            // first.
            var clientCommunication = new PipeClientFactory("evsatixdriver", configurationManager.TimeoutSettings.ConnectionTimeout);
            var configuration = new AppConfiguration(configurationManager, secureStorage)
            {
                NetworkAdapterFilter = new WindowsAdapterFilter(),
                ShortcutHandler = new DummyShortcutHandler(),
                SystemInformationProvider = new SystemInformationProvider(new RegistryFirstRetriever()),
                DemandClaimProvider = new OnDemandClaimProvider(),
                DeviceScriptHandler = new DeviceScriptHandler(configurationManager, scriptHandlers)
            };

            // Headless update logic is the default and is replaced below when always-on is set.
            WindowsServiceVersionUpdateLogic versionUpdateLogic = new WindowsHeadlessVersionUpdateLogic();

            // A missing or zero registry value means normal mode; any other value turns always-on
            // mode on.
            var alwaysOn = RegistryManager.ReadRegValueInt(RegistryQueries.RegistryApplicationAlwaysOn) != 0;
            if (alwaysOn)
            {
                Log.Info("Running in Always-On mode.");
                configuration.PlatformTools = new SettingsManagement.AlwaysOnHeadlessPlatformTools();
                versionUpdateLogic = new WindowsAlwaysOnVersionUpdateLogic();
            }
            var logicFactory = LogicFactory.SingleProfile(configuration, tokenProvider, sessionDetailsHandler, clientCommunication, versionUpdateLogic, ClientType.Headless, alwaysOn);

            var config = new WindowsLogicConfiguration
            {
                AppConfiguration = configuration,
                LogicFactory = logicFactory,
                ConfiguratorManager = configurationManager,
                SecureStorage = secureStorage,
                SessionDetailsHandler = sessionDetailsHandler
            };

            return config;
        }

        /// <summary>
        /// Always false; this application never reports an update itself.
        /// </summary>
        public bool CheckUpdateAvailable(IVersionUpdateLogic updateLogic) => false;

        public int Start(WindowsLogicConfiguration windowsConfig)
        {
            // Only administrators may connect to the service pipe.
            var pipeAccessRules = new List<PipeAccessRule>
            {
                PipeServerFactory.AdminAccessRule
            };

            var service = new ServiceApp(
                windowsConfig.LogicFactory.StatusProvider,
                windowsConfig.SessionDetailsHandler,
                new PipeServerFactory("evsatix.headless.service", pipeAccessRules, "evsatix.headless.service"),
                windowsConfig.ConfiguratorManager,
                windowsConfig.AppConfiguration.PlatformTools,
                windowsConfig.LogicFactory);

            // Blocks while the service runs; 0 is returned as the exit code afterwards.
            WindowsService.Start(service);
            return ExitCodes.Success;
        }
    }
}
