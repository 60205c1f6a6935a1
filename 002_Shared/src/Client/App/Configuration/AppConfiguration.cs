using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.DeviceNetwork;
using Shared.FIDO2;

namespace Shared.Client.App.Configuration
{
    /// <summary>
    /// Central set of platform hooks; each public field starts as a null or default implementation
    /// and a platform may replace it before use.
    /// </summary>
    public class AppConfiguration
    {
        public IPlatformTools PlatformTools = new NullPlatformTools();
        public readonly ISettingsManager SettingsManager;

        public readonly ISecureStorage SecureStorage;

        public ITrustedNetworkChecker TrustedNetworkChecker = new DefaultTrustedNetworkChecker();
        public IAdapterFilter NetworkAdapterFilter = new DefaultAdapterFilter();

        public ISystemInformationProvider SystemInformationProvider = new NullSystemInformationProvider();
        public IOnDemandClaimProvider DemandClaimProvider = new DefaultOnDemandClaimProvider();
        public IDeviceScriptHandler DeviceScriptHandler = new NullDeviceScriptHandler();
        public IFIDO2Communication FIDO2Communication = new FIDO2NullCommunication();
        public IShortcutHandler ShortcutHandler = new DummyShortcutHandler();
        /// <summary>
        /// The factory reads the dependencies from the config it is given, so replacing fields
        /// later still affects handlers created afterwards.
        /// </summary>
        public CreateUntrustedClaimsHandlerDelegate CreateUntrustedClaimsHandler = (p, config, scriptTimeout, clientType) => CreateDefaultUntrustedClaimsHandler(p, config, scriptTimeout, clientType);

        /// <summary>
        /// Settings and secure storage have no default and must come from the platform.
        /// </summary>
        public AppConfiguration(ISettingsManager settingsManager, ISecureStorage secureStorage)
        {
            SettingsManager = settingsManager;
            SecureStorage = secureStorage;
        }

        private static UntrustedClaimsHandler CreateDefaultUntrustedClaimsHandler(StatusProvider statusProvider, AppConfiguration appConfig,
            int scriptTimeout, ClientType clientType)
        {
            return new UntrustedClaimsHandler(statusProvider, appConfig.SystemInformationProvider, appConfig.DemandClaimProvider,
                appConfig.DeviceScriptHandler, scriptTimeout, clientType);
        }

        public delegate UntrustedClaimsHandler CreateUntrustedClaimsHandlerDelegate(StatusProvider statusProvider, AppConfiguration appConfig,
            int scriptTimeout, ClientType clientType);
    }
}
