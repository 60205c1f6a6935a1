using System;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using Shared.Utility.Version;

namespace Shared.Client.DeviceClaims.Implementations
{
    /// <inheritdoc />
    public class WebSystemInformationProvider : ISystemInformationProvider
    {
        /// <summary>
        /// All three fields stay null until SetWebInformation runs, and OsInformation then reports
        /// a null name and an empty family.
        /// </summary>
        private string _locale;
        private string _osName;
        private BrowserInformation _browser;

        /// <inheritdoc />
        public Os OsInformation
        {
            get
            {
                var family = ParseFamily(_osName);

                // Architecture and version are not known from a browser, so fixed "unknown" values
                // are sent.
                return new Os(_osName, family, "unknown", _browser?.DeviceType, "unknown", DeviceInfo.MachineName, null, _locale);
            }
        }

        /// <inheritdoc />
        public ComparableList MacAddresses => new ComparableList();
        /// <summary>
        /// Always zero, since a browser client has no idle time to report.
        /// </summary>
        public int SystemIdleTime => 0;

        /// <inheritdoc />
        public string GetClientVersion()
        {
            return ApplicationVersion.Current().Version;
        }

        /// <inheritdoc />
        public ComparableDictionary GetCustomSystemInformation()
        {
            return new ComparableDictionary(new System.Collections.Generic.Dictionary<string, object>
            {
                { "browser", _browser }
            });
        }

        private static string ParseFamily(string osName)
        {
            var lower = osName?.ToLower();

            // A null OS name yields an empty family rather than null.
            if (lower == null) return "";

            if (lower.Contains("ubuntu") || lower.Contains("fedora") || lower.Contains("centos")) return "linux";
            if (lower.Contains("macos")) return "osx";
            if (lower.Contains("windows")) return "windows";

            // Unknown systems fall back to the lowercased name itself, e.g. "Android 12" gives
            // "android 12".
            return lower;
        }

        /// <inheritdoc />
        public DeviceInfo DeviceInfo { get; } = new DeviceInfo
        {
            MachineName = Environment.MachineName,
            Platform = "web"
        };

        /// <inheritdoc />
        public string GetLocale() => _locale;

        /// <inheritdoc />
        public bool IsAdmin() => false;

        /// <inheritdoc />
        public bool IsFirewallEnabled() => false;

        public void SetWebInformation(string locale, string osName, string deviceId, object browser)
        {
            // Throws if locale is null; the locale is stored lowercased, so "EN_US" becomes
            // "en_us".
            _locale = locale.ToLower();
            _osName = osName;
            DeviceInfo.DeviceId = deviceId;

            // A direct cast, so any object that is not BrowserInformation throws
            // InvalidCastException; null is allowed.
            _browser = (BrowserInformation)browser;

            if (_browser != null)
            {
                Log.Info($"Browser: {_browser.Name} {_browser.Version}, " +
                         $"Web Engine: {_browser.Engine}, " +
                         $"TimeZone: {_browser.TimeZone}, " +
                         $"DeviceType: {_browser.DeviceType}, " +
                         $"CPUArch: {_browser.CpuArch}, " +
                         $"IsJavaEnabled: {_browser.IsJavaEnabled}, " +
                         $"ScreenResolution: {_browser.ScreenWidth}x{_browser.ScreenHeight}, " +
                         $"Nr. of Plugins: {_browser.Plugins?.Length}");
            }
        }
    }
}
