using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Optional.Unsafe;
using Shared.Base.Types;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using Shared.Utility.Version;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;
using Windows.Shared.Resources;
using Windows.Shared.SettingsManagement;

namespace Stratus.WindowsClient.SystemInformation
{
    /// <summary>
    /// Facts about this Windows machine for the device claims.
    /// </summary>
    public class SystemInformationProvider : ISystemInformationProvider
    {
        private readonly IDeviceIdRetriever _deviceIdRetriever;

        [StructLayout(LayoutKind.Sequential)]
        private struct LastInputInfo
        {
            public uint Size;
            public uint Time;
        }

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LastInputInfo info);

        public SystemInformationProvider(IDeviceIdRetriever deviceIdRetriever)
        {
            _deviceIdRetriever = deviceIdRetriever;
        }

        public DeviceInfo DeviceInfo => new DeviceInfo
        {
            DeviceId = _deviceIdRetriever.RetrieveDeviceId().ValueOrDefault(),
            MachineName = Environment.MachineName,
            Platform = "windows"
        };

        public Os OsInformation => new Os(
            RegistryManager.ReadRegValue(RegistryQueries.RegistryProductName) ?? PlatformInformation.PrintOs(),
            PlatformInformation.PrintOs(),
            Environment.OSVersion.Version.ToString(),
            "desktop",
            Environment.Is64BitOperatingSystem ? "x64" : "x86",
            Environment.MachineName);

        public ComparableList MacAddresses => DeviceClaimCollector.GetMacAddresses();

        public bool IsAdmin()
        {
            try
            {
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception e)
            {
                Log.Debug($"Failed to check for administrator rights: '{e.Message}'");
                return false;
            }
        }

        public string GetClientVersion() => ApplicationVersion.Current().Version;

        public string GetLocale() => CultureInfo.CurrentUICulture.Name.Replace('-', '_').ToLowerInvariant();

        /// <summary>
        /// True when the firewall of any network profile is on.
        /// </summary>
        public bool IsFirewallEnabled() =>
            RegistryQueries.RegistryFirewallProfiles.Any(profile => RegistryManager.ReadRegValueInt(profile) == 1);

        public ComparableDictionary GetCustomSystemInformation() => new ComparableDictionary(new Dictionary<string, object>());

        /// <summary>
        /// Seconds since the last keyboard or mouse input of the session; 0 when unknown.
        /// </summary>
        public int SystemIdleTime
        {
            get
            {
                try
                {
                    var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
                    return GetLastInputInfo(ref info) ? (int)(((uint)Environment.TickCount - info.Time) / 1000) : 0;
                }
                catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
                {
                    return 0;
                }
            }
        }

        public bool IsMultiUser() => RegistryManager.ReadRegValueInt(RegistryQueries.RegistryTerminalServerAppCompat) == 1;
    }
}
