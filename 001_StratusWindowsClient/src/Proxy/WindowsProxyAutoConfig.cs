using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Shared.Debug;
using Shared.Proxy;
using Windows.Shared.SettingsManagement;

namespace Stratus.WindowsClient.Proxy
{
    /// <summary>
    /// The per-user proxy settings of Windows (Internet Settings in the registry), read and written
    /// as an OsProxyConfig. WinINet is told after each write.
    /// </summary>
    public class WindowsProxyAutoConfig : IProxyAutoConfig
    {
        private const string InternetSettingsKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings";
        private const int InternetOptionSettingsChanged = 39;
        private const int InternetOptionRefresh = 37;

        private static OsProxyConfig _savedConfig;

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr internet, int option, IntPtr buffer, int bufferLength);

        /// <summary>
        /// Keeps the user's settings as they were before this program changed anything;
        /// GetOsProxyConfig then hands out this copy.
        /// </summary>
        public static void SaveCurrentInternetConfiguration()
        {
            try
            {
                _savedConfig = ReadInternetSettings();
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to read the internet settings: '{e.Message}'");
            }
        }

        public OsProxyConfig GetOsProxyConfig()
        {
            return _savedConfig ?? ReadInternetSettings();
        }

        public void SetOsProxyConfig(OsProxyConfig config)
        {
            var settings = Settings();
            if (config.IsAutoConfigUrlEnabled && !string.IsNullOrEmpty(config.AutoConfigUrl))
            {
                settings.Write("AutoConfigURL", config.AutoConfigUrl);
            }
            else
            {
                settings.DeleteKey("AutoConfigURL");
            }

            if (config.TotalProxies > 0)
            {
                settings.Write("ProxyServer", FormatProxyServer(config));
            }
            settings.Write("ProxyEnable", config.TotalProxies > 0 ? 1 : 0);

            if (!string.IsNullOrEmpty(config.ProxyOverride))
            {
                settings.Write("ProxyOverride", config.ProxyOverride);
            }
            else
            {
                settings.DeleteKey("ProxyOverride");
            }

            try
            {
                InternetSetOption(IntPtr.Zero, InternetOptionSettingsChanged, IntPtr.Zero, 0);
                InternetSetOption(IntPtr.Zero, InternetOptionRefresh, IntPtr.Zero, 0);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                Log.Debug("WinINet is not available to reload the proxy settings.");
            }
        }

        private static RegistryManager Settings() =>
            new RegistryManager(RegistryHive.CurrentUser, RegistryView.Default, InternetSettingsKey);

        /// <summary>
        /// AutoConfigUrl and ProxyOverride are never null. ProxyServer is "host:port" for the HTTP
        /// proxy alone, or "http=host:port;https=host:port;ftp=...;socks=..." per protocol.
        /// </summary>
        private static OsProxyConfig ReadInternetSettings()
        {
            var settings = Settings();
            var config = new OsProxyConfig
            {
                AutoConfigUrl = settings.ReadString("AutoConfigURL") ?? "",
                ProxyOverride = settings.ReadString("ProxyOverride") ?? ""
            };
            config.IsAutoConfigUrlEnabled = config.AutoConfigUrl != "";

            var proxyServer = settings.ReadString("ProxyServer");
            if (settings.ReadString("ProxyEnable") != "1" || string.IsNullOrEmpty(proxyServer))
            {
                return config;
            }

            foreach (var entry in proxyServer.Split(';'))
            {
                var parts = entry.Split('=');
                var proxy = ParseProxy(parts[parts.Length - 1]);
                switch (parts.Length == 1 ? "http" : parts[0].Trim().ToLowerInvariant())
                {
                    case "http": config.HttpProxy = proxy; break;
                    case "https": config.HttpsProxy = proxy; break;
                    case "ftp": config.FtpProxy = proxy; break;
                    case "socks": config.SocksProxy = proxy; break;
                }
            }

            return config;
        }

        private static ProxyProperties ParseProxy(string address)
        {
            address = address.Trim();
            var colon = address.LastIndexOf(':');
            return colon > 0
                ? new ProxyProperties(address.Substring(0, colon), address.Substring(colon + 1), true)
                : new ProxyProperties(address, "", true);
        }

        private static string FormatProxyServer(OsProxyConfig config)
        {
            if (config.TotalProxies == 1 && config.HttpProxy.IsEnabled)
            {
                return $"{config.HttpProxy.Server}:{config.HttpProxy.Port}";
            }

            var entries = new List<string>();
            foreach (var (name, proxy) in new[] { ("http", config.HttpProxy), ("https", config.HttpsProxy), ("ftp", config.FtpProxy), ("socks", config.SocksProxy) })
            {
                if (proxy.IsEnabled)
                {
                    entries.Add($"{name}={proxy.Server}:{proxy.Port}");
                }
            }

            return string.Join(";", entries);
        }
    }
}
