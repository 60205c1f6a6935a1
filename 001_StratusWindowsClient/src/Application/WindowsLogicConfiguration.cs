using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Factory;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.SettingsManagement.Certificate;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;

namespace Stratus.WindowsClient.Application {
    /// <summary>
    /// Holds the objects CreateConfiguration builds for the startup steps. ConfiguratorManager and
    /// SessionDetailsHandler are not set by the applications shown, so they stay null.
    /// </summary>
    public class WindowsLogicConfiguration {
        public IDeviceIdRetriever DeviceIdRetriever { get; set; }
        public IVersionUpdateLogic VersionUpdateLogic { get; set; }
        public AppConfiguration AppConfiguration { get; set; }
        public LogicFactory LogicFactory { get; set; }
        public IConfiguratorManager ConfiguratorManager { get; set; }
        public SecureStorage SecureStorage { get; set; }
        public SessionDetailsHandler SessionDetailsHandler { get; set; }
    }
}
