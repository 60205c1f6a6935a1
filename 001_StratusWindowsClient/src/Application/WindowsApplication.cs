using System.Management;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Windows.Shared.Logs;
using Windows.Shared.Pipe;
using Windows.Shared.Resources;
using Windows.Shared.SettingsManagement;
using Windows.Shared.Shell;
using Windows.Shared.UserSessionInfo;
using Torlavio.Stratus.WindowsClient.Properties;
using Optional;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Service;
using Shared.Service.Interfaces;
using Shared.Utility;
using Stratus.WindowsClient.Application.Interfaces;
using Stratus.WindowsClient.Application.Utility;
using Stratus.WindowsClient.External;
using Stratus.WindowsClient.Migration;
using Stratus.WindowsClient.Options;
using Stratus.WindowsClient.Plap.Login;
using Stratus.WindowsClient.Proxy;
using Stratus.WindowsClient.Script;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.SettingsManagement.Certificate;
using Stratus.WindowsClient.Updater;
using Stratus.WindowsClient.Utility;
using Stratus.WindowsClient.WindowsShared.Exceptions;
using Shared.Cryptography;
using Stratus.WindowsClient.SystemInformation;
using Stratus.WindowsClient.SystemInformation.DeviceId;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Authentication;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading.Tasks;
using Shared.DeviceNetwork;
using Shared.Debug;
using Shared.Debug.Interfaces;
using Shared.FIDO2;

namespace Stratus.WindowsClient.Application
{
    /// <summary>
    /// The full client, which talks to the driver pipe and can use the update service.
    /// </summary>
    public class WindowsApplication : IWindowsApplication
    {
        private readonly ClientOptions _clientOptions;
        private SettingsManager _settingsManager;

        /// <summary>
        /// Uses default options: file logging on, pipe UI with the global name.
        /// </summary>
        public WindowsApplication()
            : this(new ClientOptions()) {

        }

        public WindowsApplication(ClientOptions clientOptions) {
            _clientOptions = clientOptions;
        }

        public void SetupLog(LogLevel parsedLogLevel) {
            _settingsManager = new SettingsManager();

            // Picks the lower of the stored level and the command-line level; a registry value
            // then overrides both.
            Log.Level = _settingsManager.LogLevel < parsedLogLevel ? _settingsManager.LogLevel : parsedLogLevel;

            if (LogUtil.ReadLogLevelRegistry(out LogLevel registryLogLevel)) {
                Log.Level = registryLogLevel;
            }

            FileLog fileLog = null;
            ConsoleLog consoleLog = null;
            if (!_clientOptions.NoLogToFile) {
                fileLog = new FileLog(ProgramPaths.GetLogsPath());
            }

            if (_clientOptions.LogToConsole) {
                consoleLog = new ConsoleLog(true);
            }

            Log.Logger = new CompositeLogger(fileLog, consoleLog);
        }


        public bool UpgradeRequired() {
            return Torlavio.Stratus.WindowsClient.Properties.Application.Default.UpgradeRequired;
        }

        public void PreMigration() {
            Log.Debug("Removing install downloaded files");
            // The cleanup runs on a background task without being awaited, so migration continues
            // while the files are still being deleted.
            RunCleanUpAutoUpdate();
            MigrationShared.RunMigrationPre(MigrateType.Application);
            // Reload picks up settings that the pre-migrations may have written to disk.
            Torlavio.Stratus.WindowsClient.Properties.Application.Default.Reload();
            Log.Debug("Pre-migration finished");
        }

        private static void RunCleanUpAutoUpdate() {
            Task.Run(() => {
                string downloadFolder = ProgramPaths.TempEvsaTixPath;
                try {
                    Filesystem.RemoveFilesInFolder(downloadFolder);
                }
                catch (Exception) {
                    Log.Warn($"Failed to clean download folder '{downloadFolder}'.");
                }
            });
        }

        public void PostMigration() {
            Log.Debug("Start post-migration");
            // Reload before Upgrade, so the upgrade starts from what is on disk rather than from
            // stale in-memory values.
            Torlavio.Stratus.WindowsClient.Properties.Application.Default.Reload();
            Torlavio.Stratus.WindowsClient.Properties.Application.Default.Upgrade();
            Torlavio.Stratus.WindowsClient.Properties.Application.Default.UpgradeRequired = false;
            // Clearing the pending update after an upgrade stops CheckUpdateAvailable from
            // starting the same update again.
            Torlavio.Stratus.WindowsClient.Properties.Application.Default.HasPendingVersionUpdate = false;
            // The flags are saved before the post-migrations run, so a failing migration does not
            // repeat the settings upgrade.
            Torlavio.Stratus.WindowsClient.Properties.Application.Default.Save();

            MigrationShared.RunMigrationPost(MigrateType.Application);
            Log.Debug("Finished post-migration");
        }

        public WindowsLogicConfiguration CreateConfiguration() {
            Log.Debug("Create configuration");
            SecureStorage secureStorage = new SecureStorage(new CertificateManager("Evsatix"), new Keychain("Evsatix:"));

            RegistryFirstRetriever deviceIdRetriever = new RegistryFirstRetriever();
            IVersionUpdateLogic versionUpdateLogic;
            // Only a registry value of exactly 1 turns the updater on; a missing value or any
            // other value leaves it off.
            if (RegistryManager.ReadRegValueInt(RegistryQueries.RegistryUpdaterIsEnabled) == 1) {
                Log.Info("Client running with update service");
                versionUpdateLogic = new WindowsVersionUpdateLogic(_settingsManager, ProgramPaths.TempEvsaTixPath);
            }
            else {
                Log.Info("Client running without update service");
                // NullVersionUpdateLogic makes CheckUpdateAvailable return false, as far as
                // HasPendingVersionUpdate is concerned.
                versionUpdateLogic = new NullVersionUpdateLogic();
            }

            List<ScriptExtensionHandler> scriptExtensionHandlers = new List<ScriptExtensionHandler>
            {
                new PowerShellScriptExtension(),
                new VbScriptExtension()
            };

            // The driver pipe "evsatixdriver" uses the connection timeout from settings;
            // _settingsManager must already be set by SetupLog.
            PipeClientFactory driverCommunication = new PipeClientFactory("evsatixdriver", _settingsManager.TimeoutSettings.ConnectionTimeout);
            AppConfiguration configuration = new AppConfiguration(_settingsManager, secureStorage) {
                    NetworkAdapterFilter = new WindowsAdapterFilter(),
                    ShortcutHandler = new AlwaysAcceptShortcutHandler(),
                    SystemInformationProvider  = new SystemInformationProvider(deviceIdRetriever),
                    DemandClaimProvider = new OnDemandClaimProvider(),
                    DeviceScriptHandler = new DeviceScriptHandler(_settingsManager, scriptExtensionHandlers),
                    PlatformTools = new UserPlatformTools(),
                FIDO2Communication = new FIDO2OverUSBCommunication()
                };

            // The multi-user flag is passed on so external authentication can behave differently
            // on shared machines.
            LogicFactory logicFactory = LogicFactory.WindowsFull(configuration, driverCommunication, versionUpdateLogic, new ProviderHandlerFactory(secureStorage, new WindowsExternalAuthenticationHandler(configuration.SystemInformationProvider.IsMultiUser())), ClientType.Full);

            return new WindowsLogicConfiguration {
                DeviceIdRetriever = deviceIdRetriever,
                VersionUpdateLogic = versionUpdateLogic,
                AppConfiguration = configuration,
                LogicFactory = logicFactory,
                SecureStorage = secureStorage
            };
        }

        /// <summary>
        /// Both steps must succeed: there must be a pending update, and starting it must not fail.
        /// </summary>
        public bool CheckUpdateAvailable(IVersionUpdateLogic versionLogic) {
            return versionLogic.HasPendingVersionUpdate() && versionLogic.StartUpdating(out _);
        }

        public int CheckRequirements(WindowsLogicConfiguration configuration) {
            return CheckRegularApplicationRequirements(configuration.DeviceIdRetriever);
        }

        /// <summary>
        /// This is public and static so the proxy mode can share the same device ID requirement.
        /// </summary>
        public static int CheckRegularApplicationRequirements(IDeviceIdRetriever deviceIdRetriever) {
            return WindowsRequirementsCheck.DeviceId(deviceIdRetriever);
        }

        public int Start(WindowsLogicConfiguration windowsConfig) {
            // The same named mutex as proxy mode, so only one of the two can run per session scope
            // of the name.
            using (Mutex mutex = new Mutex(true, "Evsatix", out bool createdNew)) {
                if (!createdNew) {
                    Log.Info("Another instance is already running. Quitting.");
                    throw new ApplicationException();
                }

                Log.Debug("ApplicationVersion: " + windowsConfig.AppConfiguration.SystemInformationProvider.GetClientVersion());
                if (Log.IsDebugEnabled) {
                    try {
                        string path = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;
                        Log.Debug($"ConfigurationFile '{path}'");
                    }
                    catch (ConfigurationException) { }
                }

                RunLogic(_clientOptions.UiPipeArgs, windowsConfig, _clientOptions.Websocket);
            }

            return ExitCodes.Success;
        }

        private static void RunLogic(string pipeArgs, WindowsLogicConfiguration config, bool useWebsocket) {
            string pipeName = GetUiPipeName(pipeArgs);

            App app;
            IServiceListenerFactory serviceListenerFactory;
            if (!useWebsocket) {
                serviceListenerFactory = new PipeServiceListenerFactory(pipeName, true, config.LogicFactory.EmpowerLiveAppFactory);
            }
            else {
                // Websocket mode listens on local port 29000 instead of a named pipe, so pipeArgs
                // does not affect it.
                serviceListenerFactory = new LocalServiceListenerFactory(29000, true, config.LogicFactory.EmpowerLiveAppFactory);
            }

            App.RegisterAppExceptionHandler();
            using (app = new App(config.LogicFactory, serviceListenerFactory)) {
                app.RunUntilExit();
            }
        }

        private static string GetUiPipeName(string pipeArgs) {
            return string.IsNullOrEmpty(pipeArgs) ? "evsatix.ui.global" : $"evsatix.ui.{pipeArgs}";
        }
    }
}
