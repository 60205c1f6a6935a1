using Optional;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;

namespace Stratus.WindowsClient.SystemInformation.DeviceId
{
    /// <summary>
    /// The ID the installer wrote to the registry wins; the hardware UUID and then the Windows
    /// machine GUID are used only without it.
    /// </summary>
    public class RegistryFirstRetriever : IDeviceIdRetriever
    {
        private readonly IDeviceIdRetriever _registryRetriever = new RegistryDeviceIdRetriever();
        private readonly IDeviceIdRetriever _wmicRetriever = new WmicDeviceIdRetriever();
        private readonly IDeviceIdRetriever _machineGuidRetriever = new MachineGuidRetriever();

        public Option<string> RetrieveDeviceId()
        {
            return _registryRetriever.RetrieveDeviceId()
                .Else(_wmicRetriever.RetrieveDeviceId)
                .Else(_machineGuidRetriever.RetrieveDeviceId);
        }
    }
}
