using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Utility.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace Shared.Client.DeviceClaims
{
    /// <summary>
    /// Builds the device claims sent with an untrusted claims token. Also resolves on-demand claims
    /// and applies the managed app config.
    /// </summary>
    public static class DeviceClaimCollector
    {
        private const string NameAdminClaim = "isUserAdmin";
        private const string NameClientVersion = "clientVersion";
        private const string NameOs = "os";
        private const string NameLocale = "language";
        private const string NameFirewallEnabled = "isFirewallEnabled";
        private const string NameMacAddresses = "macAddresses";
        private const string NameClientIps = "clientIPs";
        private const string NameMultiUser = "isMultiUser";
        private const string NameClientType = "clientType";

        public static string ClaimPrefix = "EVSATIX_CLAIM_";
        public static string ManagedAppConfigMainKey = "ag_config";
        public static string ManagedAppConfigControllerUrl = "ag_url";

        /// <summary>
        /// Only these keys carry over from the previous token on renewal. Every other claim is
        /// collected again.
        /// </summary>
        private static readonly List<string> MigrateKeys = new List<string> {UntrustedClaimsToken.ReasonClaim};

        public static bool IsService(this ClientType clientType)
        {
            // Headless, Sso and Connector clients count as services. Every other client type does
            // not.
            if (new HashSet<ClientType> {ClientType.Headless, ClientType.Sso, ClientType.Connector}.Contains(clientType))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The dictionary returned by the provider is added to directly. Environment claims go in
        /// first, then the fixed names. Dictionary.Add throws if any key is already present, so a
        /// custom entry or a variable such as EVSATIX_CLAIM_OS (which becomes "os") would make this
        /// throw.
        /// </summary>
        public static ComparableDictionary GetSystemClaims(this ISystemInformationProvider systemInformationProvider, ClientType clientType, bool isService)
        {
            var claims = systemInformationProvider.GetCustomSystemInformation() ?? new Dictionary<string, dynamic>();
            if (isService)
            {
                foreach (var kvp in GetEnvironmentVariableClaims())
                {
                    claims.Add(kvp.Key, kvp.Value);
                }
            }

            claims.Add(NameAdminClaim, systemInformationProvider.IsAdmin());

            claims.Add(NameClientVersion, systemInformationProvider.GetClientVersion());

            claims.Add(NameOs, systemInformationProvider.OsInformation);

            claims.Add(NameLocale, systemInformationProvider.GetLocale());

            claims.Add(NameFirewallEnabled, systemInformationProvider.IsFirewallEnabled());

            claims.Add(NameMacAddresses, systemInformationProvider.MacAddresses);

            claims.Add(NameMultiUser, systemInformationProvider.IsMultiUser());

            // Web and Connector clients get an empty list rather than no entry, so the clientIPs
            // key is always present.
            var clientIps = clientType == ClientType.Web || clientType == ClientType.Connector
                ? new ComparableList()
                : GetClientIps();
            claims.Add(NameClientIps, clientIps);

            // For example, ClientType.Headless is sent as "headless".
            claims.Add(NameClientType, clientType.ToString().ToLower());

            return new ComparableDictionary(claims);
        }

        /// <summary>
        /// Maps a command to a provider call. An unknown command returns null without logging. Any
        /// exception, including a failed "path" or "name" lookup, is logged as a warning and also
        /// returns null.
        /// </summary>
        public static object? GetOnDemandClaimValue(this IOnDemandClaimProvider onDemandClaimProvider, OnDemandClaimContract onDemandClaim)
        {
            try
            {
                switch (onDemandClaim.Command)
                {
                    case "fileExists":
                        return onDemandClaimProvider.FileExists(onDemandClaim.Parameters["path"]);
                    case "fileSize":
                        return onDemandClaimProvider.FileSize(onDemandClaim.Parameters["path"]);
                    case "fileCreated":
                        return onDemandClaimProvider.FileCreated(onDemandClaim.Parameters["path"]);
                    case "fileUpdated":
                        return onDemandClaimProvider.FileUpdated(onDemandClaim.Parameters["path"]);
                    case "fileVersion":
                        return onDemandClaimProvider.FileVersion(onDemandClaim.Parameters["path"]);
                    case "fileSha512":
                        return onDemandClaimProvider.FileSHA512(onDemandClaim.Parameters["path"]);
                    case "processRunning":
                        return onDemandClaimProvider.ProcessRunning(onDemandClaim.Parameters["name"]);
                    case "processList":
                        // Each process name appears once, however many instances are running.
                        return new ComparableList(onDemandClaimProvider.ProcessList().Distinct().ToList());
                    case "serviceRunning":
                        return onDemandClaimProvider.ServiceRunning(onDemandClaim.Parameters["name"]);
                    case "serviceList":
                        return onDemandClaimProvider.ServiceList();
                    case "regExists":
                        return onDemandClaimProvider.RegExists(onDemandClaim.Parameters["path"]);
                    case "regQuery":
                        return onDemandClaimProvider.RegQuery(onDemandClaim.Parameters["path"]);
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                Log.Warn($"On-demand claim '{onDemandClaim.ClaimName}' retrieval failed with error. Reason: {e.Message}");
            }

            return null;
        }

        /// <summary>
        /// The new token holds freshly collected system claims plus only the MigrateKeys values
        /// from the old token. All other old claims are dropped.
        /// </summary>
        public static UntrustedClaimsToken RenewAndMigrateClaims(this ISystemInformationProvider systemInformationProvider, UntrustedClaimsToken oldToken, ClientType clientType, bool isService)
        {
            var result = new UntrustedClaimsToken();
            var systemClaims = GetSystemClaims(systemInformationProvider, clientType, isService);
            result.AddClaims(systemClaims);
            foreach (var key in MigrateKeys)
            {
                if (oldToken.Plain.ContainsKey(key))
                {
                    result.AddClaim(key, oldToken.Plain[key]);
                }
            }

            return result;
        }

        /// <summary>
        /// Collects unicast addresses from interfaces that are up, excluding Teredo tunnels, IPv6
        /// link-local, loopback and IPv4 169.254.x.x addresses. If enumeration fails, whatever was
        /// gathered so far is returned, possibly nothing.
        /// </summary>
        private static ComparableList GetClientIps()
        {
            var ips = new List<string>();
            try
            {
                var activeNics = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(
                        i =>
                            i.OperationalStatus == OperationalStatus.Up &&
                            !i.Name.ToLower().Contains("teredo")
                    );
                foreach (var nic in activeNics)
                {
                    var ipAddresses = nic.GetIPProperties().UnicastAddresses.Where(ipInfo => !ipInfo.Address.IsIPv6LinkLocal && !IPAddress.IsLoopback(ipInfo.Address) && !ipInfo.Address.ToString().StartsWith("169.254.")).Select(ipInfo => ipInfo.Address.ToString());
                    ips.AddRange(ipAddresses);
                }
            }
            catch (NetworkInformationException e)
            {
                Log.Error("Unable to get client IPs for device claims: " + (e.InnerException?.Message ?? e.Message));
            }

            // The same address reported by two interfaces is listed once.
            return new ComparableList(ips.Distinct().ToList());
        }

        /// <summary>
        /// Unlike GetClientIps, interfaces are not filtered by operational status, so adapters that
        /// are down still count. Empty physical addresses and loopback interfaces are skipped.
        /// Addresses are plain hex digits, for example "001122334455". On failure, an empty list is
        /// returned.
        /// </summary>
        public static ComparableList GetMacAddresses()
        {
            try
            {
                var activeNics = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => !string.IsNullOrEmpty(nic.GetPhysicalAddress().ToString()) && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback);
                var macAddressesRaw = activeNics.Select(nic => nic.GetPhysicalAddress().ToString());
                var macAddresses = macAddressesRaw.Distinct().ToList();
                return new ComparableList(macAddresses);
            }
            catch (NetworkInformationException e)
            {
                Log.Error("Unable to collect Mac address for device claims: " + (e.InnerException?.Message ?? e.Message));
            }

            return new ComparableList();
        }

        /// <summary>
        /// Turns each entry of the managed config into a claim, except keys starting with "ag_" in
        /// any case, which hold settings such as ag_url. Only FormatException is caught here; other
        /// exceptions reach the caller.
        /// </summary>
        public static Dictionary<string, dynamic> ManagedAppConfigDeviceClaims(this ISettingsManager settingsManager)
        {
            var result = new Dictionary<string, dynamic>();
            var managedConfig = settingsManager.ManagedAppConfig;
            if (!string.IsNullOrEmpty(managedConfig))
            {
                try
                {
                    var dict = Serializer.ToObject<Dictionary<string, string>>(managedConfig);
                    foreach (var key in dict.Keys)
                    {
                        if (!key.StartsWith("ag_", StringComparison.InvariantCultureIgnoreCase))
                        {
                            result.Add(key, dict[key]);
                        }
                    }
                }
                catch (FormatException e)
                {
                    Log.Error($"Error while loading managed app config: {e}");
                }
            }

            return result;
        }

        /// <summary>
        /// Maps EVSATIX_CLAIM_ variables to camelCase claim names. For example,
        /// EVSATIX_CLAIM_DEVICE_OWNER becomes "device owner", then "Device Owner", then
        /// "deviceOwner". The prefix match is case-sensitive.
        /// </summary>
        public static IDictionary<string, string> GetEnvironmentVariableClaims()
        {
            var textInfo = CultureInfo.CurrentCulture.TextInfo;

            var claims = new Dictionary<string, string>();
            var keys = Environment.GetEnvironmentVariables().Keys;
            foreach (var key in keys)
            {
                var sKey = key as string;
                if (sKey!.StartsWith(ClaimPrefix))
                {
                    // Because spaces are removed after title-casing, A_B and A__B both become
                    // "aB". The second Add for that name then throws.
                    var strippedPrefixKey = sKey.Substring(ClaimPrefix.Length, sKey.Length - ClaimPrefix.Length).ToLower().Replace("_", " ");
                    // ToTitleCase follows the current culture, so letter casing can differ between
                    // machines.
                    var camelCaseKey = textInfo.ToTitleCase(strippedPrefixKey).Replace(" ", ""); // We can't use ToCamelCase because of missing library
                    var property = camelCaseKey[0].ToString().ToLower() + camelCaseKey.Substring(1, camelCaseKey.Length - 1);
                    claims.Add(property, Environment.GetEnvironmentVariable(sKey));
                }
            }

            return claims;
        }

        /// <summary>
        /// Updates the application configuration for the provided ISettingsManager instance.
        /// </summary>
        /// <param name="settingsManager">The ISettingsManager instance to update.</param>
        /// <param name="provisionedConfig">The configuration to apply to the ISettingsManager instance.</param>
        /// <param name="enforced">Boolean value indicating whether to enforce that the ISettingsManager instance is using the provided configuration. If true, the ISettingsManager instance will be updated ignoring the current configuration.</param>
        /// <remarks>
        /// If the configuration is found to be valid,
        /// the providedConfig will be assigned to the ISettingsManager instance's ManagedAppConfig property.
        /// An Error log entry is also created if there are any exceptions thrown during this process.
        /// </remarks>
        public static void ProcessManagedAppConfig(this ISettingsManager settingsManager, string provisionedConfig, bool enforced)
        {
            try
            {
                if (string.IsNullOrEmpty(provisionedConfig))
                {
                    Log.Info("No managed app config found.");
                    return;
                }

                Log.Info("Loading managed app config: " + provisionedConfig);

                if (!enforced && provisionedConfig == settingsManager.ManagedAppConfig)
                {
                    // If the config is already loaded, don't waste time processing it.
                    // But do process it if enforced is true, to enforce settings which are being ignored on the next login
                    return;
                }

                // Only ag_url is read here. The config must deserialize to string-to-string pairs;
                // otherwise the outer catch logs the error and ManagedAppConfig stays unchanged.
                var jsonControllerUrl = Serializer.ToObject<Dictionary<string, string>>(provisionedConfig).TryGetValue(ManagedAppConfigControllerUrl, out var configUrl) ? configUrl : null;
                if (!string.IsNullOrEmpty(jsonControllerUrl))
                {
                    Log.Info("Loading managed controller url: " + jsonControllerUrl);

                    // A relative or malformed URL throws here and lands in the outer catch, so the
                    // config is not stored either.
                    var controllerUrl = new Uri(jsonControllerUrl);
                    if (controllerUrl.IsWellFormedOriginalString())
                    {
                        if (settingsManager.ControllerUrl != controllerUrl)
                        {
                            settingsManager.ControllerUrl = controllerUrl;
                        }
                    }
                    else
                    {
                        Log.Error("Invalid controller url in app config: " + jsonControllerUrl);
                    }
                }

                // The config is stored last, so one that failed above is never recorded. The same
                // string is then processed again on the next call instead of being skipped by the
                // equality check.
                if (settingsManager.ManagedAppConfig != provisionedConfig)
                {
                    settingsManager.ManagedAppConfig = provisionedConfig;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Invalid managed app config: {ex}");
            }
        }
    }
}
