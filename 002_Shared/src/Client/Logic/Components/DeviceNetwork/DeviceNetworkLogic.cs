using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Shared.Base.Types;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.DeviceNetwork;

namespace Shared.Client.Logic.Components.DeviceNetwork
{
    /// <summary>
    /// Polls the device's network addresses on a timer, raises an event when they change, and
    /// suspends or resumes the client depending on the trusted-network check.
    /// </summary>
    public class DeviceNetworkLogic : IDeviceNetworkLogic
    {
        private readonly ITokenProvider _tokenProvider;
        private readonly SiteStatusProvider _siteStatusProvider;
        private readonly ITrustedNetworkChecker _trustedNetworkChecker;
        private readonly IAdapterFilter _adapterFilter;

        private readonly Base.Types.Timeout _checkDeviceNetworkTimeout;

        private bool _suspended;
        /// <summary>
        /// Pairs of lower-cased adapter description and address text; a set, so comparison ignores
        /// order and duplicates collapse.
        /// </summary>
        private HashSet<(string, string)> _adapterIps;

        public event Suspend OnSuspend;
        public event Resume OnResume;
        public event IpAddressChange OnIpAddressChange;

        public DeviceNetworkLogic(ITokenProvider tokenProvider, SiteStatusProvider siteStatusProvider, ITrustedNetworkChecker trustedNetworkChecker, IAdapterFilter adapterFilter)
        {
            _tokenProvider = tokenProvider;
            _siteStatusProvider = siteStatusProvider;
            _trustedNetworkChecker = trustedNetworkChecker;
            _adapterFilter = adapterFilter;
            // The timer starts inactive, so the first Process call runs a check at once.
            _checkDeviceNetworkTimeout = new Base.Types.Timeout(_adapterFilter.NetworkCheckFrequency, Base.Types.Timeout.Behavior.Inactive);
        }

        public void Initialize()
        {
            Log.Debug("Getting initial network info.");
            // Process compares against this set, so Initialize must run before Process or that
            // comparison fails on null.
            _adapterIps = GetValidAdapterIps();
            Log.Info($"Initial network: {string.Join(", ", _adapterIps)}");
        }

        private HashSet<(string,string)> GetValidAdapterIps()
        {
            try
            {
                return GetValidAdapterIpsInternal();
            }
            catch (Exception e)
            {
                Log.Warn($"GetValidAdapterIps exception: {e}");
            }

            // Any enumeration failure yields an empty set, which Process treats as a change but
            // never reports as an IP change.
            return new HashSet<(string, string)>();
        }

        private HashSet<(string,string)> GetValidAdapterIpsInternal()
        {
            HashSet<(string,string)> adapterIps = new HashSet<(string,string)>();

            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                Log.Debug($"Checking adapter {nic.Name}.");
                // Lower-casing here means the filter always sees lower-case text, and the stored
                // pair uses the same form.
                string description = nic.Description.ToLower();
                
                if (_adapterFilter.Exclude(description))
                {
                    Log.Debug($"Adapter {nic.Name} is ignored.");
                    continue;
                }

                foreach (UnicastIPAddressInformation ip in nic.GetIPProperties().UnicastAddresses)
                {
                    Log.Debug($"Processing address {ip.Address} for adapter {nic.Name}.");
                    
                    byte[] bytes = ip.Address.GetAddressBytes();
                    string ipAddressString = ip.Address.ToString();
                    
                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        if (ipAddressString.StartsWith("0.") || // not valid
                            ipAddressString.StartsWith("127.") || // localhost address range
                            ipAddressString.StartsWith("169.254.") || // link local dhcp range
                            ipAddressString == "255.255.255.255")  // broadcast
                            continue;

                        // The top four bits 1110 cover 224.x to 239.x, so 0xe0 masked with 0xf0
                        // selects all IPv4 multicast.
                        if ((bytes[0] & 0xf0) == 0xe0)
                        { // matches 224.0.0.0 to 239.255.255.255 -- multicast range
                            continue;
                        }

                    }
                    else if (ip.Address.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        if (bytes.All(x => x == 0) || // empty
                            ipAddressString == "::1" || // loopback
                            (bytes[0] == 254 && (bytes[1] & 192) == 128) || // link-local
                            (bytes[0] == 0x20 && bytes[1] == 0x01 && bytes[2] == 0 && bytes[3] == 0))  // teredo traffic
                            continue;
                    }
                    else
                    {
                        // Address families other than IPv4 and IPv6 are never collected.
                        continue;
                    }

                    adapterIps.Add((description, ipAddressString));
                }
            }

            return adapterIps;
        }

        public void Process(Time currentTime)
        {
            // While the site status reports suspended and this component has not suspended the
            // client itself, polling stops entirely.
            if (_siteStatusProvider.Suspended && !_suspended)
                return;

            if (_checkDeviceNetworkTimeout.HasTimedOut(currentTime))
            {
                HashSet<(string,string)> oldAdapterIps = _adapterIps;
                _adapterIps = GetValidAdapterIps();
                if (!oldAdapterIps.SetEquals(_adapterIps))
                {
                    Log.Info($"Device IP address has changed.\nBefore: {string.Join(", ", oldAdapterIps)}\nAfter: {string.Join(", ", _adapterIps)}");
                        
                    // Losing every address is logged but raises no event, since there is nothing
                    // to reconnect with.
                    if (_adapterIps.Any())
                    {
                        OnIpAddressChange?.Invoke();
                    }
                }
                // Rearmed before the trusted-network check, so the next poll follows one interval
                // after this one.
                _checkDeviceNetworkTimeout.ActivateTimeout(currentTime, Base.Types.Timeout.Behavior.Normal);
                
                string trustedNetworkCheckDnsSuffix = _tokenProvider.AuthorizationData?.TrustedNetworkCheckDnsSuffix;

                Log.Debug($"Checking DNS Suffix '{trustedNetworkCheckDnsSuffix}'.");
                
                // The second argument tells the checker whether the client is currently active.
                if (_trustedNetworkChecker.IsDnsSuffixSet(trustedNetworkCheckDnsSuffix, !_suspended))
                {
                    if (!_suspended)
                    {
                        Log.Info("Running on a trusted network. Suspending.");
                        OnSuspend?.Invoke();
                        // The flag is set only after handlers run, so a handler that throws leaves
                        // the state unchanged and the suspend is tried again on the next poll.
                        _suspended = true;
                    }
                }
                else if (_suspended)
                {
                    Log.Info("Running on an untrusted network. Resuming.");
                    OnResume?.Invoke();
                    _suspended = false;
                }
            }
        }

        /// <summary>
        /// Clears the pending timeout; a value of addSeconds is then passed on as a timeout buffer.
        /// </summary>
        public void ResetTimeout(int? addSeconds = null)
        {
            _checkDeviceNetworkTimeout.Reset();
            
            if (addSeconds != null)
            {
                _checkDeviceNetworkTimeout.AddTimeoutBuffer(addSeconds.Value);
            }
        }
    }
}
