using System;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Implementations
{
    /// <inheritdoc />
    public class NullSystemInformationProvider : ISystemInformationProvider
    {
        /// <inheritdoc />
        public Os OsInformation
        {
            get
            {
                // Type and version are both filled from the same platform string.
                var type = PlatformInformation.PrintOs();
                var version = type;
                const string arch = "x64";
                // Reads DeviceInfo, which builds a new object each time, and its MachineName is
                // always null.
                return new Os(type, version, "x", "desktop", arch, DeviceInfo.MachineName, null, null);
            }
        }

        /// <inheritdoc />
        public DeviceInfo DeviceInfo => new DeviceInfo
        {
            DeviceId = Guid.NewGuid().ToString(),
            MachineName = null,
            Platform = "all",
        };

        /// <inheritdoc />
        public bool IsAdmin() => false;

        /// <inheritdoc />
        public string GetClientVersion() => "1.0";

        /// <inheritdoc />
        public string GetLocale() => "en_us";

        /// <inheritdoc />
        public ComparableDictionary GetCustomSystemInformation() =>
            new ComparableDictionary(new System.Collections.Generic.Dictionary<string, object>
            {
                { "custom", "custom1" }
            });

        /// <inheritdoc />
        public bool IsFirewallEnabled() => false;

        /// <inheritdoc />
        public ComparableList MacAddresses => DeviceClaimCollector.GetMacAddresses();

        /// <summary>
        /// Always zero, so idle time never appears to grow.
        /// </summary>
        public int SystemIdleTime => 0;
    }
}
