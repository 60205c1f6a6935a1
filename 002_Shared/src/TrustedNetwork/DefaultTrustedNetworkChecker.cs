using System;
using System.Linq;
using System.Net.NetworkInformation;
using Shared.Debug;

namespace Shared.TrustedNetwork
{
    /// <summary>
    /// Answers from the OS's own view of its adapters, so a match shows only what the local
    /// configuration reports.
    /// </summary>
    public class DefaultTrustedNetworkChecker : ITrustedNetworkChecker
    {
        private static string _loggedErrorMessage;

        /// <summary>
        /// Returns false on a null or empty suffix, on no match and on any exception, so failure
        /// always reads as "not trusted".
        /// </summary>
        public bool IsDnsSuffixSet(string dnsSuffix, bool logWhatYouFind)
        {
            if (string.IsNullOrEmpty(dnsSuffix))
            {
                return false;
            }

            try
            {
                var allInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                Log.Debug($"Found {allInterfaces.Length} adapters.");
                // Adapters in Unknown state are kept alongside Up ones, and loopback is skipped
                // because its suffix says nothing about the network.
                foreach (var adapter in allInterfaces.Where(adapt =>
                             (adapt.OperationalStatus == OperationalStatus.Up
                              || adapt.OperationalStatus == OperationalStatus.Unknown) &&
                             adapt.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                {
                    var adapterProperties = adapter.GetIPProperties();
                    Log.Debug(adapter.Name + ": " + adapterProperties.DnsSuffix);

                    // Ordinal, case-sensitive comparison: "Corp.Example" does not match
                    // "corp.example".
                    if (!adapterProperties.DnsSuffix.Equals(dnsSuffix))
                    {
                        continue;
                    }

                    var logMessage = "Trusted Network Check: DNS Suffix '" + dnsSuffix +
                                     "' is found on Interface '" + adapter.Name + "'.";
                    if (logWhatYouFind)
                    {
                        Log.Info(logMessage);
                    }
                    else
                    {
                        Log.Debug(logMessage);
                    }

                    return true;
                }
            }
            catch (Exception exception)
            {
                var logMessage = $"Error when trying to check if DnsSuffix {dnsSuffix} is set to verify if running in a trusted network. " +
                                 exception.Message;
                // Static field, so repeats are suppressed across all instances; only a message
                // differing from the last one logged is raised to Warn.
                if (logMessage != _loggedErrorMessage) // Log once
                {
                    _loggedErrorMessage = logMessage;
                    Log.Warn(logMessage); // When something changes in the machine e.g. lost internet for 1 sec log as warning. the machine is then re-configures itself when an interface appear and we get this error again for some reason.
                }
                else
                {
                    Log.Debug(logMessage);
                }
            }

            return false;
        }
    }
}
