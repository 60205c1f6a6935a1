using Optional;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;

namespace Stratus.WindowsClient.SystemInformation.DeviceId
{
    /// <summary>
    /// Builds its three retrievers itself; they are not injected.
    /// </summary>
    public class WmicFirstRegistryBackup : IDeviceIdRetriever
    {
        private readonly IDeviceIdRetriever _retriever;
        private readonly IDeviceIdRetriever _retriever2;
        private readonly IDeviceIdRetriever _retriever3;

        public WmicFirstRegistryBackup()
        {
            _retriever = new WmicDeviceIdRetriever();
            _retriever2 = new MachineGuidRetriever();
            _retriever3 = new RegistryDeviceIdRetriever();
        }

        public Option<string> RetrieveDeviceId()
        {
            // Order sets priority: each later retriever runs only if every earlier one returned
            // none, so the registry value is used last and never consulted when the management
            // tool succeeds.
            return _retriever.RetrieveDeviceId()
                .Else(_retriever2.RetrieveDeviceId)
                .Else(_retriever3.RetrieveDeviceId); 
        }
    }
}
