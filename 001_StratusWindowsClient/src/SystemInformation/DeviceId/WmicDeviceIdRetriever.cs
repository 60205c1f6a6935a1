using System;
using System.Linq;
using System.Management;
using Optional;
using Shared.Debug;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;

namespace Stratus.WindowsClient.SystemInformation.DeviceId
{
    /// <summary>
    /// The hardware UUID of the machine (Win32_ComputerSystemProduct) from WMI.
    /// </summary>
    public class WmicDeviceIdRetriever : IDeviceIdRetriever
    {
        public Option<string> RetrieveDeviceId()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
                using var results = searcher.Get();
                var uuid = results.Cast<ManagementBaseObject>().Select(product => product["UUID"]?.ToString()).FirstOrDefault();
                return uuid.SomeNotNull().Filter(id => !string.IsNullOrWhiteSpace(id));
            }
            catch (Exception e)
            {
                Log.Debug($"No device ID from WMI: '{e.Message}'");
                return Option.None<string>();
            }
        }
    }
}
