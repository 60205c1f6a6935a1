using Shared.Base.Types;

namespace Shared.Client.DeviceClaims.Interfaces
{
    public interface ISystemInformationProvider
    {
        /// <summary>
        /// DeviceId may be null before the agent is connected.
        /// </summary>
        DeviceInfo DeviceInfo { get; }
        Os OsInformation { get; }
        ComparableList MacAddresses { get; }
        bool IsAdmin();
        string GetClientVersion();
        string GetLocale();
        bool IsFirewallEnabled();
        ComparableDictionary GetCustomSystemInformation();
        int SystemIdleTime { get; }

        /// <summary>
        /// Optional; implementations that get nothing from a web context can keep this empty
        /// default.
        /// </summary>
        void SetWebInformation(string? locale, string? osName, string? deviceId, object? browser)
        {
            // Default implementation does nothing
        }

        bool IsMultiUser()
        {
            // Default implementation returns false
            return false;
        }
    }

    public class DeviceInfo
    {
        /// <summary>
        /// DeviceId could be null when agent is not yet connected (in wizard ui)
        /// </summary>
        public string? DeviceId;
        public string? MachineName;
        public string? Platform;
    }
}
