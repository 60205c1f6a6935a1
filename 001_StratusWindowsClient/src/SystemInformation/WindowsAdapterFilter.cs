using System.Linq;
using Shared.Base.Types;
using Shared.DeviceNetwork;

namespace Stratus.WindowsClient.SystemInformation
{
    /// <summary>
    /// Leaves virtual adapters (hypervisors, tunnels, VPNs) out of the device network check, so only
    /// the networks the machine is really attached to count.
    /// </summary>
    public class WindowsAdapterFilter : IAdapterFilter
    {
        private static readonly string[] VirtualAdapters =
        {
            "virtual", "hyper-v", "vmware", "virtualbox", "tap-windows", "wintun", "wireguard", "miniport", "pseudo",
            "loopback", "teredo", "isatap", "bluetooth", "evsatix"
        };

        public TimePassed NetworkCheckFrequency => 10;

        public bool Exclude(string lowerCaseAdapterDescription)
        {
            return VirtualAdapters.Any(lowerCaseAdapterDescription.Contains);
        }
    }
}
