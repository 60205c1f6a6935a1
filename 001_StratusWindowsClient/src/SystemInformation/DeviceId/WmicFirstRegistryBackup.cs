using Optional;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;

namespace Stratus.WindowsClient.SystemInformation.DeviceId
{
    /// <summary>
    /// Builds its three retrievers itself; they are not injected.
    /// </summary>
    public class WmicFirstRegistryBackup : IDeviceIdRetriever
    {
        private readonly IDeviceIdRetriever _wmicRetriever;
        private readonly IDeviceIdRetriever _machineGuidRetriever;
        private readonly IDeviceIdRetriever _registryRetriever;

        public WmicFirstRegistryBackup()
        {
            _wmicRetriever = new WmicDeviceIdRetriever();
            _machineGuidRetriever = new MachineGuidRetriever();
            _registryRetriever = new RegistryDeviceIdRetriever();
        }

        public Option<string> RetrieveDeviceId()
        {
            // Order sets priority: each later retriever runs only if every earlier one returned
            // none, so the registry value is used last and never consulted when the management
            // tool succeeds.
            return _wmicRetriever.RetrieveDeviceId()
                .Else(_machineGuidRetriever.RetrieveDeviceId)
                .Else(_registryRetriever.RetrieveDeviceId); 
        }
    }
}
