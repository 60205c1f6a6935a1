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
using System.Security.Claims;
using System.Security.Principal;
using System.ServiceProcess;
using Shared.DeviceNetwork;
using Shared.Debug;
using Shared.Debug.Interfaces;
using Shared.FIDO2;
using Shared.Proxy;

namespace Stratus.WindowsClient.Application {
    public class ProxyApplication : IWindowsApplication {
        private readonly ProxyOptions _proxyOptions;
        private SettingsManager _settingsManager;

        /// <summary>
        /// The options are kept for the whole run; SetupLog and Start read logging and pipe
        /// settings from them.
        /// </summary>
        public ProxyApplication(ProxyOptions proxyOptions) {
            _proxyOptions = proxyOptions;
        }

        public bool CheckUpdateAvailable(IVersionUpdateLogic updateLogic) {
            return updateLogic.HasPendingVersionUpdate() && updateLogic.StartUpdating(out _);
        }

        /// <summary>
        /// Builds the proxy-mode wiring. It always uses NullVersionUpdateLogic, so this mode never
        /// runs the updater, and it drives a local ProxyVpnDevice instead of the driver pipe.
        /// </summary>
        public WindowsLogicConfiguration CreateConfiguration() {
            // The certificate store and keychain share the "Evsatix" prefix with the full client,
            // so both modes see the same stored credentials.
            SecureStorage secureStorage = new SecureStorage(new CertificateManager("Evsatix"), new Keychain("Evsatix:"));

            RegistryFirstRetriever deviceIdRetriever = new RegistryFirstRetriever();

            IVersionUpdateLogic versionUpdateLogic = new NullVersionUpdateLogic();
            List<ScriptExtensionHandler> scriptExtensionHandlers = new List<ScriptExtensionHandler>
            {
                new PowerShellScriptExtension(),
                new VbScriptExtension()
            };

            // The proxy listens on localhost:3128. The other numeric arguments are passed to
            // ProxyVpnDevice as given.
            ProxyVpnDevice device = new ProxyVpnDevice(new WindowsProxyAutoConfig(), "localhost", 3128, 3198, 10);

            // _settingsManager is created in SetupLog, so SetupLog must run before this method or
            // the configuration gets a null settings manager.
            AppConfiguration configuration = new AppConfiguration(_settingsManager, secureStorage) {
                NetworkAdapterFilter = new WindowsAdapterFilter(),
                ShortcutHandler = new AlwaysAcceptShortcutHandler(),
                SystemInformationProvider = new SystemInformationProvider(deviceIdRetriever),
                DemandClaimProvider = new OnDemandClaimProvider(),
                DeviceScriptHandler = new DeviceScriptHandler(_settingsManager, scriptExtensionHandlers),
                PlatformTools = new UserPlatformTools(),
                FIDO2Communication = new FIDO2OverUSBCommunication()
            };

            // The external authentication handler gets false here, whereas the full client passes
            // IsMultiUser().
            LogicFactory logicFactory = LogicFactory.Proxy(configuration, new ProxyVpnDriver(device), versionUpdateLogic, new ProviderHandlerFactory(secureStorage, new WindowsExternalAuthenticationHandler(false)));

            return new WindowsLogicConfiguration {
                DeviceIdRetriever = deviceIdRetriever,
                VersionUpdateLogic = versionUpdateLogic,
                AppConfiguration = configuration,
                LogicFactory = logicFactory,
                SecureStorage = secureStorage
            };
        }

        /// <summary>
        /// This reads the per-user settings flag that PostMigration clears once the upgrade has
        /// been applied.
        /// </summary>
        public bool UpgradeRequired() {
            return Torlavio.Stratus.WindowsClient.Properties.Application.Default.UpgradeRequired;
        }

        /// <summary>
        /// This calls RunMigrationPost, not RunMigrationPre, so the application post-migration can
        /// run both here and in PostMigration.
        /// </summary>
        public void PreMigration() {
            MigrationShared.RunMigrationPost(MigrateType.Application);
        }

        /// <summary>
        /// Upgrade() copies the previous version's user settings. The flag is cleared and saved
        /// before the migrations run, so a failing migration does not make the upgrade repeat.
        /// </summary>
        public void PostMigration() {
            Torlavio.Stratus.WindowsClient.Properties.Application.Default.Upgrade();
            Torlavio.Stratus.WindowsClient.Properties.Application.Default.UpgradeRequired = false;
            Torlavio.Stratus.WindowsClient.Properties.Application.Default.Save();

            MigrationShared.RunMigrationPost(MigrateType.Application);
        }

        public void SetupLog(LogLevel parsedLogLevel) {
            _settingsManager = new SettingsManager();

            // The lower of the stored level and the command-line level wins. A registry value,
            // when present, overrides both.
            Log.Level = _settingsManager.LogLevel < parsedLogLevel ? _settingsManager.LogLevel : parsedLogLevel;

            if (LogUtil.ReadLogLevelRegistry(out LogLevel registryLogLevel)) {
                Log.Level = registryLogLevel;
            }

            FileLog fileLog = null;
            ConsoleLog consoleLog = null;
            if (!_proxyOptions.NoLogToFile) {
                // The "lite" name keeps the proxy log apart from the full client's log in the same
                // folder.
                fileLog = new FileLog(ProgramPaths.GetLogsPath(), "lite");
            }

            if (_proxyOptions.LogToConsole) {
                consoleLog = new ConsoleLog(true);
            }

            // Either logger may be null when its option is off; CompositeLogger receives both as
            // they are.
            Log.Logger = new CompositeLogger(fileLog, consoleLog);
        }

        public int CheckRequirements(WindowsLogicConfiguration configuration) {
            return WindowsApplication.CheckRegularApplicationRequirements(configuration.DeviceIdRetriever);
        }

        public int Start(WindowsLogicConfiguration windowsConfig) {
            // The mutex name is the same one the full client uses, so the proxy and full client
            // cannot run at the same time. The mutex is held until RunLogic returns.
            using (Mutex mutex = new Mutex(true, "Evsatix", out bool createdNew)) {
                if (!createdNew) {
                    Log.Info("Another instance is already running. Quitting.");
                    // Throwing here, instead of returning an exit code, lets the caller tell a
                    // second instance apart from a normal exit.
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

                RunLogic(_proxyOptions.UiPipeArgs, windowsConfig);
            }

            return ExitCodes.Success;
        }

        private static void RunLogic(string pipeArgs, WindowsLogicConfiguration config) {
            string pipeName = GetUiPipeName(pipeArgs);
            PipeServiceListenerFactory serviceListenerFactory = new PipeServiceListenerFactory(pipeName, true, config.LogicFactory.EmpowerLiveAppFactory);

            // The handler is registered before App is built, so exceptions raised during
            // construction are caught too.
            App.RegisterAppExceptionHandler();
            using (App app = new App(config.LogicFactory, serviceListenerFactory)) {
                app.RunUntilExit();
            }
        }

        private static string GetUiPipeName(string pipeArgs) {
            // An empty or missing argument gives "evsatix.ui.global"; "x" gives "evsatix.ui.x".
            return string.IsNullOrEmpty(pipeArgs) ? "evsatix.ui.global" : $"evsatix.ui.{pipeArgs}";
        }
    }
}
