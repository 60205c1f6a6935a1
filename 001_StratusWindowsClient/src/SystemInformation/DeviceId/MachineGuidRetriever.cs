using Optional;
using Microsoft.Win32;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;
using Windows.Shared.Resources;
using Windows.Shared.SettingsManagement;

namespace Stratus.WindowsClient.SystemInformation.DeviceId
{
    /// <summary>
    /// The GUID Windows creates at installation. It is read from the 64-bit view, where it lives.
    /// </summary>
    public class MachineGuidRetriever : IDeviceIdRetriever
    {
        public Option<string> RetrieveDeviceId()
        {
            return RegistryManager.ReadRegValue(RegistryQueries.RegistryMachineGuid, RegistryView.Registry64).SomeNotNull().Filter(id => !string.IsNullOrWhiteSpace(id));
        }
    }
}
