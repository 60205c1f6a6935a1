using Optional;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;
using Windows.Shared.Resources;
using Windows.Shared.SettingsManagement;

namespace Stratus.WindowsClient.SystemInformation.DeviceId
{
    /// <summary>
    /// The device ID the installer stores under the client's own registry key.
    /// </summary>
    public class RegistryDeviceIdRetriever : IDeviceIdRetriever
    {
        public Option<string> RetrieveDeviceId()
        {
            return RegistryManager.ReadRegValue(RegistryQueries.RegistryDeviceId).SomeNotNull().Filter(id => !string.IsNullOrWhiteSpace(id));
        }
    }
}
