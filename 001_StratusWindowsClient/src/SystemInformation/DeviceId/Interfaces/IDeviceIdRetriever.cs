using Optional;

namespace Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces
{
    /// <summary>
    /// None when this source has no ID for the machine.
    /// </summary>
    public interface IDeviceIdRetriever
    {
        Option<string> RetrieveDeviceId();
    }
}
