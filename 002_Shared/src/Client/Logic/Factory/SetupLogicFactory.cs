using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Factory
{
    /// <summary>
    /// Builds its controller login API once, when constructed. Every setup logic from this factory
    /// shares it and its token provider.
    /// </summary>
    public class SetupLogicFactory
    {
        private readonly AppConfiguration _appConfig;
        private readonly ControllerLoginApi _controllerLoginApi;
        private TimeoutSettings TimeoutSettings => _appConfig.SettingsManager.TimeoutSettings;
        private ISecureStorage SecureStorage => _appConfig.SecureStorage;
        private DeviceInfo DeviceInfo => _appConfig.SystemInformationProvider.DeviceInfo;


        public SetupLogicFactory(AppConfiguration appConfig, UntrustedClaimsHandler untrustedClaimsHandler, ITokenProvider singleInstanceTokenProvider = null)
        {
            _appConfig = appConfig;
            // With no single-instance provider, setup gets its own token provider, separate from
            // any session's.
            var tokenProvider = singleInstanceTokenProvider ?? new TokenProvider();
            var certificateProvider = new CertificateProvider(SecureStorage, tokenProvider);
            var controllerApi = new ControllerApi(SecureStorage, certificateProvider, tokenProvider, untrustedClaimsHandler, DeviceInfo, TimeoutSettings.ConnectionTimeout, TimeoutSettings.DeviceClaimsUpdateInterval);
            _controllerLoginApi = new ControllerLoginApi(controllerApi, certificateProvider, SecureStorage, tokenProvider);
        }

        public SetupLogic CreateSetupLogic(Setup setup)
        {
            return new SetupLogic(setup, _appConfig.SettingsManager, _controllerLoginApi);
        }
    }
}
