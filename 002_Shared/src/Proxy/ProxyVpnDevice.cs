/*
 * Wraps a native proxy engine, driven through SdpProxyWrapper calls, as an IVpnDevice that sends
 * traffic to VPN sites over local proxy and PAC listeners. The constructor creates and configures
 * the native proxy from the OS proxy settings, then runs its blocking loop on a background thread.
 * Deploy parses a deployment and calls Redeploy, which resets native state, starts one connect
 * thread per site, waits until a site registers, and then sets DNS and PAC policy. Native
 * callbacks carry GCHandles back to the device or the site, so a closed gateway is reconnected
 * unless a redeploy is running. _redeploying, guarded by _redeployLock, makes Deploy and Restart
 * run one at a time, and Logout tears everything down.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text.RegularExpressions;

using Newtonsoft.Json;

using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Vpn;
using Shared.Ssl;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Proxy
{
    /// <summary>
    /// Site state sits in two maps keyed by site name: _sites for the statuses reported to
    /// listeners, and _vpnProxySites for sites already registered in the native proxy. Each map is
    /// locked on itself.
    /// </summary>
    public class ProxyVpnDevice : IVpnDevice
    {
        /// <summary>
        /// Raised with a copy of all site statuses plus the current IPv4 and IPv6 addresses, while
        /// the _sites lock is held.
        /// </summary>
        public event OnProxySiteStatusChangedDelegate OnSiteStatusChanged;
        /// <summary>
        /// Raised by SendTo with the reply parsed from JSON, in place of a message read from a
        /// control channel.
        /// </summary>
        public event OnProxyControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        /// <summary>
        /// Raised with the site id when SendToServer cannot send a message to that site.
        /// </summary>
        public event OnProxyControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

        /// <summary>
        /// Status per site name. It is filled by Redeploy, updated by SetSiteStatus and
        /// MarkAllSitesDown, and emptied by Logout.
        /// </summary>
        private readonly Client.Logic.Components.Sites.Types.Sites _sites = new Client.Logic.Components.Sites.Types.Sites();

        /// <summary>
        /// Holds a site only after ConnectSite has registered it as a native gateway. Redeploy
        /// waits for the first entry, and SendToServer needs an entry for the target site.
        /// </summary>
        private readonly Dictionary<string, VpnProxySite> _vpnProxySites = new Dictionary<string, VpnProxySite>();

        /// <summary>
        /// Null when nothing is deployed. SetSiteStatus and ConnectSite use that null to stop their
        /// work once Logout has run.
        /// </summary>
        private VpnDeployment _vpnDeployment;

        /// <summary>
        /// True while Deploy or Restart runs a redeploy. VpnProxySiteClose checks it so that sites
        /// torn down on purpose are not reconnected.
        /// </summary>
        private bool _redeploying;
        /// <summary>
        /// Deploy waits on this monitor until a running redeploy ends. Every path that clears
        /// _redeploying pulses it.
        /// </summary>
        private readonly object _redeployLock = new object();

        /// <summary>
        /// Native proxy instance created in the constructor. Every wrapper call gets this pointer.
        /// </summary>
        private readonly IntPtr _proxyPtr;
        private readonly System.Threading.Thread _sdpProxyThread;
        /// <summary>
        /// The callbacks are held in static readonly fields, so the delegates handed to native code
        /// stay reachable for as long as the class is loaded.
        /// </summary>
        private static readonly SdpProxyWrapper.VpnCtrlCallback vpnCtrlCallback = VpnProxySiteHandlerControlPacket;
        private static readonly SdpProxyWrapper.VpnCloseCallback vpnCloseCallback = VpnProxySiteClose;
        private static readonly SdpProxyWrapper.ProxyLogCallback proxyLogCallback = ProxyLog;
        private static readonly SdpProxyWrapper.ProxyErrorCallback proxyErrorCallback = ProxyError;
        private static readonly SdpProxyWrapper.ProxyPacCallback proxyPacCallback = ProxyPacUpdated;
        // Control falg for sdp proxy thread
        private bool _proxyRunning;

        /// <summary>
        /// Static because the static ProxyPacUpdated callback uses it. Each new instance replaces
        /// it.
        /// </summary>
        private static IProxyAutoConfig _proxyAutoConfig;

        /// <summary>
        /// PAC script taken from the OS settings at construction and handed to the native proxy as
        /// its current script.
        /// </summary>
        private string _currentPacScript = string.Empty;
        /// <summary>
        /// Last policy PAC script pushed to the native proxy. Redeploy uses it to skip pushing the
        /// same script again.
        /// </summary>
        private string _enforcePacScript = string.Empty;

        /// <summary>
        /// The raw deployment inputs last accepted by Deploy. They are compared to spot repeated
        /// calls, and ConnectSite passes _p12 and _ca to each site.
        /// </summary>
        private string _jsonDeployment;
        private string _p12;
        private string _ca;

        /// <summary>
        /// Addresses of the first deployed site that has them. Logout clears them, and they go out
        /// with every status event.
        /// </summary>
        private string _ip4;
        private string _ip6;
        public string Ip6 { get { return _ip6; } }
        public string Ip4 { get { return _ip4; } }

        public bool IsRedeploying { get { return _redeploying; } }

        /// <summary>
        /// When false, the connect loops, ReconnectSite and Redeploy's wait all stop. Logout clears
        /// it and Redeploy sets it again.
        /// </summary>
        private bool _keepConnecting = true;

        private const string _debugName = "VPN Proxy Device";

        /// <summary>
        /// listenPort and listenPacScriptPort each start a range of maxListenPorts ports for the
        /// proxy listener and the PAC listener.
        /// </summary>
        public ProxyVpnDevice(IProxyAutoConfig proxyAutoConfig = null, string listenHost = "localhost", ushort listenPort = 3128, ushort listenPacScriptPort = 3198, sbyte maxListenPorts = 10)
        {
            // This handle is the user parameter for the error callback. ProxyError does not read
            // it.
            var selfHandle = GCHandle.Alloc(this);

            _proxyPtr = SdpProxyWrapper.sdp_proxy_new();
            SdpProxyWrapper.sdp_proxy_set_listen_host(_proxyPtr, listenHost);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_host(_proxyPtr, listenHost);
            SdpProxyWrapper.sdp_proxy_set_listen_port_range(_proxyPtr, listenPort, maxListenPorts);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_port_range(_proxyPtr, listenPacScriptPort, maxListenPorts);
            // The current log level is passed as an int, and native log lines come back through
            // ProxyLog with their level.
            SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, proxyLogCallback, (int)Debug.Log.Level);
            SdpProxyWrapper.sdp_proxy_set_errorcallback(_proxyPtr, proxyErrorCallback, GCHandle.ToIntPtr(selfHandle));
            SdpProxyWrapper.sdp_proxy_set_paccallback(_proxyPtr, proxyPacCallback);
            _proxyRunning = false; // Will run below

            _proxyAutoConfig = proxyAutoConfig ?? new NullProxyAutoConfig();
            _currentOsProxyConfig = _proxyAutoConfig.GetOsProxyConfig();
            if (_currentOsProxyConfig.AutoConfigUrl.StartsWith($"http://{listenHost}:{listenPacScriptPort}/"))
            {
                // Don't go bananas and point the PAC file to itself!
                _currentOsProxyConfig.AutoConfigUrl = "";
                _currentOsProxyConfig.IsAutoConfigUrlEnabled = false;
                _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
            }

            // Reads the script for whatever auto-config URL is still set. The native proxy gets it
            // as its current PAC script.
            _currentPacScript = _currentOsProxyConfig.GetProxyAutoConfigScript();
            SdpProxyWrapper.sdp_proxy_set_current_pac_script(_proxyPtr, _currentPacScript);

            // Go for default proxy config?
            if (_currentOsProxyConfig.HttpProxy.IsEnabled && _currentOsProxyConfig.TotalProxies == 1)
            {
                // An OS HTTP proxy is used as the default upstream only when it is enabled and is
                // the only proxy configured.
                Log.Info("Setting default proxy to use: " + _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
                SdpProxyWrapper.sdp_proxy_set_default_proxy(_proxyPtr, _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
            }
            // Proxy overrides
            if (!string.IsNullOrEmpty(_currentOsProxyConfig.ProxyOverride))
            {
                // The override list is split on ';'. For example "*.corp;<local>" adds only
                // "*.corp" as a no-proxy pattern, because "<local>" is skipped.
                foreach (var tocheck in _currentOsProxyConfig.ProxyOverride.Split(';'))
                {
                    if (tocheck != "<local>") // We won't use local detection yet
                    {
                        Log.Info("Not using any proxy for hostnames or IPs matching: " + tocheck);
                        SdpProxyWrapper.sdp_proxy_add_noproxy_regexp(_proxyPtr, tocheck);
                    }
                }
            }

            Log.Info("Running Evsatix Sdp Proxy");
            // Background thread, so it does not keep the process alive. SdpProxyLoop blocks inside
            // the native run call until sdp_proxy_stop is called.
            _sdpProxyThread = new System.Threading.Thread(SdpProxyLoop) { IsBackground = true };
            _sdpProxyThread.Start();
            // Mono waits at exit for background threads that are still inside native code, so the loop is stopped
            // and left when the process ends (before the finalizer, whose log then has no console).
            AppDomain.CurrentDomain.ProcessExit += (sender, args) =>
            {
                // Stopping first makes the native run call return, so the Join below can finish.
                SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);
                _sdpProxyThread.Join();
            };
        }
        /// <summary>
        /// Stops, joins and frees the native proxy only when SdpProxyLoop still reports the loop as
        /// running.
        /// </summary>
        ~ProxyVpnDevice()
        {
            // _proxyRunning is true only between the start of SdpProxyLoop and the return of
            // sdp_proxy_run.
            if (_proxyRunning && _proxyPtr != IntPtr.Zero)
            {
                Log.Info("Stopping SdpProxy Loop Thread.");
                SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);
                Log.Info("Waiting for SdpProxy loop thread to stop.");
                _sdpProxyThread.Join();
                SdpProxyWrapper.sdp_proxy_free(_proxyPtr);
                Log.Info("SdpProxy loop thread stopped.");
            }
        }

        /// <summary>
        /// Left empty. Sites are connected by Deploy and Redeploy instead.
        /// </summary>
        public void Connect()
        {
        }

        /**
         * Callback for sites SDP message channel
         * id - id of the site as registered in the proxy
         * buf - buffer containing data packet
         * len - length of buffer
         * param - Actually, a VpnProxySite reference
         */
        protected static void VpnProxySiteHandlerControlPacket(long id, IntPtr buf, int len, IntPtr param)
        {
            // param is the GCHandle that ConnectSite allocated for this site when it registered
            // the gateway.
            GCHandle me = GCHandle.FromIntPtr(param);
            VpnProxySite site = (VpnProxySite)me.Target;

            Log.Debug($"Vpn Control Packet Received on site: '{site.Name}' ControlPacketLen: {len}");

            // len bytes are copied out of the native buffer, so the site gets a managed array and
            // not the native pointer.
            byte[] packet = new byte[len];
            Marshal.Copy(buf, packet, 0, len);

            site.HandleControlPacket(packet, len, true);
        }

        /// <summary>
        /// Native close callback for a gateway. Here param is the GCHandle of the device, not of
        /// the site, and the site is found by its native id.
        /// </summary>
        protected static void VpnProxySiteClose(long id, IntPtr param)
        {
            if (param != IntPtr.Zero)
            {
                GCHandle me = GCHandle.FromIntPtr(param);
                ProxyVpnDevice proxy = (ProxyVpnDevice)me.Target;
                VpnProxySite site = proxy.GetProxySiteByVpnId(id);

                // No reconnect while a redeploy runs or once the site has left the map. Reset,
                // Restart and Logout all close gateways on purpose.
                if (!proxy.IsRedeploying && site != null)
                {
                    Log.Info("Vpn Site '" + site.Name + "' closed. Reconnecting.");

                    // The site is reported Down with no gateway data, and then reconnected on a
                    // new thread through ReconnectSite.
                    proxy.SetSiteStatus(site.Name, string.Empty, string.Empty, string.Empty, VpnSiteStatus.Down, SslErrorCode.NO_ERROR, 0);
                    proxy.ReconnectSite(site);
                }
            }
        }

        /// <summary>
        /// Only logs the message. param holds the handle set in the constructor and is not read.
        /// </summary>
        protected static void ProxyError(string message, IntPtr param)
        {
            Log.Error(LogExtensions.CreateCallerLog(_debugName, "Error: " + message));
        }

        protected static void ProxyLog(string message, int level)
        {
            // The native int level is cast to LogLevel, and each level goes to the matching Log
            // method. A null message is logged as an empty string.
            switch ((LogLevel)level)
            {
                case LogLevel.Debug:
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, message ?? ""));
                    break;
                case LogLevel.Dump:
                    Log.Dump(LogExtensions.CreateCallerLog(_debugName, message ?? ""));
                    break;
                case LogLevel.Error:
                    Log.Error(LogExtensions.CreateCallerLog(_debugName, message ?? ""));
                    break;
                case LogLevel.Fatal:
                    Log.Fatal(LogExtensions.CreateCallerLog(_debugName, message ?? ""));
                    break;
                case LogLevel.Info:
                    Log.Info(LogExtensions.CreateCallerLog(_debugName, message ?? ""));
                    break;
                case LogLevel.Trace:
                    Log.Trace(LogExtensions.CreateCallerLog(_debugName, message ?? ""));
                    break;
                case LogLevel.Warn:
                    Log.Warn(LogExtensions.CreateCallerLog(_debugName, message ?? ""));
                    break;
                default:
                    // A level outside the enum is logged as a warning, with the raw message kept.
                    Log.Warn(LogExtensions.CreateCallerLog(_debugName, "Invalid Log Level. Message: " + message));
                    break;
            }
        }

        /// <summary>
        /// Native code reports the URL where it serves its PAC script. The OS settings are then
        /// replaced with only that auto-config URL, enabled.
        /// </summary>
        protected static void ProxyPacUpdated(string pacurl)
        {
            if (!string.IsNullOrEmpty(pacurl))
            {
                Log.Info("Updating per-user proxy settings to PAC Url: " + pacurl);
                var cfg = new OsProxyConfig() { AutoConfigUrl = pacurl, IsAutoConfigUrlEnabled = true };
                _proxyAutoConfig.SetOsProxyConfig(cfg);
            }
        }

        /// <summary>
        /// Linear search under the map lock. Returns null when no registered site has this native
        /// id, for example after a reset cleared the map.
        /// </summary>
        public VpnProxySite GetProxySiteByVpnId(long id)
        {
            lock (_vpnProxySites)
            {
                foreach (KeyValuePair<string, VpnProxySite> keyvaluepair in _vpnProxySites)
                {
                    VpnProxySite site = keyvaluepair.Value;
                    if (site.ProxySiteId == id)
                    {
                        return site;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Only logs and reports success. Nothing is written here.
        /// </summary>
        public bool WritePacket(byte[] pkt, int len)
        {
            Log.Info("WritePacket: Do Nothing");
            return true;
        }

        public void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, SslErrorCode error, int protocolVersion)
        {
            // Close callbacks can arrive after Logout has cleared the deployment. Their updates
            // are dropped.
            if (_vpnDeployment == null)
            {
                // Deployment already terminated. Postponed event in callback
                return;
            }

            Log.Info($"Update Site Status '{site}' - Status: {status}");

            lock (_sites)
            {
                // ConvertToSiteStatus can return several entries. Each one overwrites the stored
                // status under its name.
                foreach (KeyValuePair<string, SiteStatus> nameAndStatus in SiteConfigToDeploy.ConvertToSiteStatus(site, gatewayId, gatewayHost, gatewayIp, status, error, protocolVersion))
                {
                    _sites.Statuses[nameAndStatus.Key] = nameAndStatus.Value;
                }

                // Listeners are notified inside the _sites lock, so updates reach them in order.
                SiteStatusChanged();
            }
        }

        /// <summary>
        /// All three inputs are required. Inputs that match the last accepted ones, or a deployment
        /// equal to the current one, are ignored.
        /// </summary>
        public void Deploy(string deploymentJson, string p12, string ca)
        {
            if (deploymentJson == null || p12 == null || ca == null)
            {
                Log.Warn("Got bad deployment " + deploymentJson + " * " + ca);
                return;
            }

            // Same deployment?, ignore this update
            if (_vpnDeployment != null && deploymentJson == _jsonDeployment && p12 == _p12 && ca == _ca)
            {
                return;
            }

            // Parsed before the Equals check, so two JSON strings that differ only in text can
            // still count as the same deployment.
            var vpnDeployment = Serializer.ToObject<VpnDeployment>(deploymentJson);
            // Equivalent (portal side state could have changed)
            if (vpnDeployment.Equals(_vpnDeployment))
            {
                return;
            }

            // _redeploying is set before Redeploy so that close callbacks from gateways torn down
            // by the reset do not trigger reconnects. A running Restart is waited for, so only one
            // Redeploy runs at a time.
            lock (_redeployLock)
            {
                while (_redeploying)
                {
                    // Wait gives up the lock until the running Deploy or Restart clears the flag
                    // and pulses.
                    Monitor.Wait(_redeployLock);
                }
                _redeploying = true;
            }

            try
            {
                // Stored before Redeploy because Redeploy and the ConnectSite threads read these
                // fields.
                _p12 = p12;
                _ca = ca;
                _jsonDeployment = deploymentJson;

                _vpnDeployment = vpnDeployment;

                // Runs on the caller's thread and blocks until a site registers or Logout stops
                // the connects.
                Redeploy();
            }
            finally
            {
                lock (_redeployLock)
                {
                    // Cleared in finally, so a throwing Redeploy does not block later Deploy calls
                    // waiting on the monitor.
                    _redeploying = false;
                    Monitor.PulseAll(_redeployLock);
                }
            }
        }

        public void SendToServer(VpnDriverControlChannelMessageContract contract)
        {
            string dbg = Serializer.ToJson(contract);
            // Masks the token values in the log copy only. For example "claimsToken":"abc" becomes
            // "claimsToken":"*". The message actually sent is serialized again from
            // contract.Message.
            dbg = Regex.Replace(dbg, @"""(claimsToken|entitlementToken|untrustedClaimsToken)""[^""]*""[^""]*""", "\"$1\":\"*\"");

            bool sent = false;

            lock (_vpnProxySites)
            {
                // The indexer throws if the site id has not been registered by a successful
                // connect, or after Logout.
                var site = _vpnProxySites[contract.SiteId];
                Log.Debug("SendToServer / " + site.Name + " : " + dbg);
                // site.SendTo returns false when sending fails, and the error event is then raised
                // outside the lock.
                sent = site.SendTo(Serializer.ToJson(contract.Message), true);
            }

            if (!sent)
            {
                OnControlChannelErrorReceived?.Invoke(contract.SiteId);
            }
        }

        /// <summary>
        /// site and msg come from the caller and are not sent anywhere. msg must be valid JSON for
        /// the parse.
        /// </summary>
        public void SendTo(string site, string msg)
        {
            Log.Debug("SendTo reply " + msg);

            // This replaces the info messages the client would get from the Control Channel message
            object jsonObject = JsonConvert.DeserializeObject(msg);
            OnControlChannelMessageReceived?.Invoke(site, jsonObject);
        }

        /// <summary>
        /// Returns at once if a redeploy is already running. Otherwise it claims the flag, so close
        /// callbacks from the gateways it tears down do not reconnect.
        /// </summary>
        public void Restart()
        {
            Log.Info("Restarting connection with all sites");
            lock (_redeployLock)
            {
                if (_redeploying)
                {
                    // No need to restart
                    return;
                }
                _redeploying = true;
            }

            new Thread(() =>
            {
                try
                {
                    // With undeploy false, Logout only writes its log lines. The teardown happens
                    // in Redeploy, which resets the native proxy and closes old tunnels while the
                    // map is not empty.
                    Logout(false);
                    Thread.Sleep(1000);
                    // newSites false keeps the existing status entries, so listeners keep their
                    // site names during the restart.
                    Redeploy(false);
                }
                finally
                {
                    lock (_redeployLock)
                    {
                        // Cleared and pulsed in finally, so a Deploy waiting in its loop can go on
                        // even if the restart throws.
                        _redeploying = false;
                        Monitor.PulseAll(_redeployLock);
                    }
                }
            }).Start();
        }

        /// <summary>
        /// Tears down only when undeploy is true and a deployment exists. Otherwise it only logs.
        /// </summary>
        public void Logout(bool undeploy = true)
        {
            Log.Info($"Logout undeploy={undeploy}");

            if (undeploy && _vpnDeployment != null)
            {
                var currentVpnDeployment = _vpnDeployment;
                // The deployment and _keepConnecting are cleared before any gateway is deleted.
                // Close callbacks raised by the deletes then find SetSiteStatus returning early
                // and ReconnectSite doing nothing.
                _vpnDeployment = null;
                _p12 = null;
                _ca = null;
                _jsonDeployment = null;

                _ip4 = null;
                _ip6 = null;
                _keepConnecting = false;

                lock (currentVpnDeployment?.Sites)
                {
                    Log.Debug("Sites Logout");
                    foreach (VpnSite site in currentVpnDeployment?.Sites ?? new List<VpnSite>())
                    {
                        if (_vpnProxySites.ContainsKey(site.Name))
                        {
                            VpnProxySite client = _vpnProxySites[site.Name];
                            if (client != null)
                            {
                                Log.Info($"Unregistering site '{site.Name}' from SdpProxy");
                                // This might fail if we fail to unregister the vpn handler from Ssl while hitting log out
                                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, client.ProxySiteId);
                                // Gives the native side time to act on the delete before the
                                // site's session and tunnel are closed.
                                Thread.Sleep(500);

                                client.Logout();
                                client.CloseTunnel(true);
                            }
                        }
                    }
                }

                // Listeners get one last event with every site disconnected before the statuses
                // are cleared.
                MarkAllSitesDown();

                lock (_sites)
                {
                    _sites.Statuses.Clear();
                }

                lock (_vpnProxySites)
                {
                    _vpnProxySites.Clear();
                }

                // If policy asks for its PAC URL to persist, the OS keeps that URL. Otherwise the
                // settings captured in the constructor are restored.
                if (currentVpnDeployment.ProxyAutoConfigUrlPersist && !string.IsNullOrEmpty(currentVpnDeployment.ProxyAutoConfigUrl))
                {
                    Log.Info("Leaving policy enforced settings to Proxy Auto Config Url: '" + currentVpnDeployment.ProxyAutoConfigUrl + "'");
                    var pscfg = new OsProxyConfig() { IsAutoConfigUrlEnabled = true, AutoConfigUrl = currentVpnDeployment.ProxyAutoConfigUrl };
                    _proxyAutoConfig.SetOsProxyConfig(pscfg);
                }
                else
                {
                    Log.Info("Restoring OS Proxy Settings.");
                    _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
                }
            }

            Log.Info("Logout finished");
        }

        /// <summary>
        /// Listeners read what they are handed on their own thread, so each gets a copy of the statuses. Called
        /// under the lock of _sites.
        /// </summary>
        private void SiteStatusChanged() =>
            OnSiteStatusChanged?.Invoke(new Client.Logic.Components.Sites.Types.Sites(new Dictionary<string, SiteStatus>(_sites.Statuses)), _ip4, _ip6);

        /// <summary>
        /// Changes each stored status in place to disconnected, with host, IP and error cleared,
        /// then sends one notification.
        /// </summary>
        private void MarkAllSitesDown()
        {
            lock (_sites)
            {
                foreach (KeyValuePair<string, SiteStatus> nameAndStatus in _sites.Statuses)
                {
                    var value = nameAndStatus.Value;
                    value.Host = null;
                    value.Ip = null;
                    value.Status = "disconnected";
                    value.ErrorCode = 0;
                }
                SiteStatusChanged();
            }
        }

        /// <summary>
        /// Connects every site of _vpnDeployment and blocks until one registers. Then it applies
        /// the deployment's DNS servers, search domains and PAC URL to the native proxy.
        /// </summary>
        private void Redeploy(bool newSites = true)
        {
            if (_vpnDeployment == null)
            {
                Log.Warn("Deploy nothing");
                return;
            }

            lock (_sites)
            {
                // newSites true replaces the status map with one empty entry per deployed site.
                // Restart passes false to keep the current entries.
                if (newSites)
                {
                    _sites.Statuses.Clear();
                    foreach (VpnSite site in _vpnDeployment.Sites)
                    {
                        _sites.Statuses[site.Name] = new SiteStatus();
                    }
                }
            }

            Log.Info($"Deploying {_vpnDeployment.Sites.Count} sites");

            string redeploySite4 = null;
            string redeploySite6 = null;

            // Set again here because a Logout may have cleared it, and the connect threads started
            // below loop only while it is true.
            _keepConnecting = true;

            // The native proxy is reset only when gateways are registered, and the map is cleared
            // with it so ids from the old native state are not reused. The reset leaves the old
            // sites' tunnels to the C#, so they are closed here.
            if (_vpnProxySites.Count > 0)
            {
                // The reset drops all native gateways. Their tunnels are closed here and the map
                // is emptied, so GetProxySiteByVpnId finds no old ids.
                SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
                lock (_vpnProxySites)
                {
                    foreach (VpnProxySite oldSite in _vpnProxySites.Values)
                    {
                        oldSite.CloseTunnel(false);
                    }
                    _vpnProxySites.Clear();
                }
            }

            foreach (VpnSite site in _vpnDeployment.Sites)
            {
                // Only the first non-null IPv4 and IPv6 addresses among the sites are kept.
                if (redeploySite4 == null)
                {
                    redeploySite4 = site.Ip4;
                }

                if (redeploySite6 == null)
                {
                    redeploySite6 = site.Ip6;
                }

                Log.Info($"Site '{site.Name}' Dynamic routes: {site.EntitlementBasedRouting}");

                VpnProxySite client = new VpnProxySite(site, this);
                // ReconnectSite starts a background connect thread for the new site and returns
                // after a 50 ms pause.
                ReconnectSite(client);

                // Weak assumption, but sufficient since we are supporting single site only
                _ip4 = redeploySite4;
                _ip6 = redeploySite6;
            }

            Log.Info("Allocated IPv4: " + _ip4 + " IPv6: " + _ip6);

            bool waiting = true;
            // This blocks until at least one site has registered. If every site fails with an
            // unrecoverable error, it waits until a logout stops the connects.
            do // until any site has been successfully connected
            {
                lock (_vpnProxySites)
                {
                    // An empty map means no site has registered yet. The loop polls every 500 ms.
                    waiting = _vpnProxySites.Count == 0;
                }
                Thread.Sleep(500);
            } while (waiting && _keepConnecting);

            // Still waiting here means Logout stopped the connects, so no DNS or PAC setup is
            // done.
            if (waiting)
            {
                return;
            }

            bool specialDomains = false;
            List<string> defaultDnsServer = new List<string>();
            List<string> specialDomainList = new List<string>();

            foreach (var dns in _vpnDeployment.DnsServers ?? new List<string>())
            {
                // Only servers without a colon, taken as IPv4, are added, and only when an IPv4
                // address was assigned.
                if (dns.IndexOf(':') == -1 && _ip4 != null)
                {
                    SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dns);
                    defaultDnsServer.Add(dns);
                    Log.Info("Default DNS Server: " + dns);
                }
            }

            foreach (var domain in _vpnDeployment.SearchDomains ?? new List<string>())
            {
                string server = string.Empty;
                string cdomain = domain;

                // Names of the form "dns.server.<server>.<domain>" pair a DNS server with a
                // domain. The full name goes into specialDomainList for the DNS rewriter.
                if (domain.StartsWith("dns.server."))
                {
                    specialDomains = true;
                    int index = "dns.server.".Length;
                    // Without a colon, the server is the four dot-separated labels after the
                    // prefix. For "dns.server.a.b.c.d.corp" index is 11, the loop stops at the
                    // fourth dot (position 18), server is "a.b.c.d" and cdomain is "corp".
                    if (domain.IndexOf(':', index) == -1)
                    {
                        int pos = 0;
                        int tpos = index;
                        while ((pos < 4 && (tpos = domain.IndexOf('.', tpos + 1)) != -1))
                        {
                            pos++;
                        }
                        cdomain = domain.Substring(tpos + 1);
                        server = domain.Substring(index, tpos - index);
                        specialDomainList.Add(domain);
                    }
                    else // Weak assumption: any colon device is ipv6
                    {
                        // With a colon, the server runs up to the first dot after the prefix. For
                        // example "dns.server.x:y.corp" gives server "x:y" and domain "corp".
                        int tempPos = domain.IndexOf('.', index);
                        if (tempPos != -1)
                        {
                            cdomain = domain.Substring(tempPos + 1);
                            server = domain.Substring(index, tempPos - index);
                            specialDomainList.Add(domain);
                        }
                        else
                        {
                            cdomain = string.Empty;
                            Log.Warn("Invalid DNS Search Domain: " + domain);
                        }
                    }
                }
                if (cdomain != string.Empty)
                {
                    // The special domain "default" makes its server a default DNS server instead
                    // of adding a search domain.
                    if (cdomain == "default" && server != string.Empty)
                    {
                        Log.Info("Found special DNS domain .default");
                        Log.Info("Default DNS Server: " + server);
                        SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, server);
                        defaultDnsServer.Add(server);
                    }
                    else if (cdomain == "nxdomain" && server != string.Empty)
                    {
                        // The special domain "nxdomain" adds no search domain. It only reaches the
                        // rewriter through specialDomainList.
                        Log.Info("Skipping special DNS domain .nxdomain");
                    }
                    else
                    {
                        SdpProxyWrapper.sdp_proxy_add_dns_search_domain(_proxyPtr, cdomain);
                        if (server != string.Empty)
                        {
                            Log.Info("DNS Server " + server + " will be used for Domain: " + cdomain);
                        }
                        else
                        {
                            Log.Info("DNS Domain " + cdomain + " added");
                        }
                    }
                }
            }
            string defaultServers = string.Join(",", defaultDnsServer.ToArray());
            string specialServers = string.Join(",", specialDomainList.ToArray());
            // The rewriter is set up only if some search domain had the dns.server. prefix. It
            // gets both lists comma-joined.
            if (specialDomains)
            {
                SdpProxyWrapper.sdp_proxy_setup_dns_rewriter(_proxyPtr, defaultServers, specialServers);
            }

            if (!string.IsNullOrEmpty(_vpnDeployment.ProxyAutoConfigUrl))
            {
                Log.Info("Using Proxy Auto Config URL from policy: " + _vpnDeployment.ProxyAutoConfigUrl);

                var newOsProxyConfig = new OsProxyConfig() { IsAutoConfigUrlEnabled = true, AutoConfigUrl = _vpnDeployment.ProxyAutoConfigUrl };
                var pacContent = newOsProxyConfig.GetProxyAutoConfigScript();

                Log.Debug("Pac File Content " + pacContent);

                // The script is pushed only when it differs from the last one pushed, so a repeat
                // redeploy with the same URL does nothing here.
                if (_enforcePacScript != pacContent)
                {
                    SdpProxyWrapper.sdp_proxy_update_current_pac_script(_proxyPtr, pacContent);
                    _enforcePacScript = pacContent;
                }
            }
            else
            {
                _enforcePacScript = string.Empty;  // even if we weren't deployed with a certain PAC file URL
                                                   // we could have been the ONLY one updating the registry key
            }
        }

        /// <summary>
        /// Does nothing once connects are stopped. For a site that has a native id, it deletes the
        /// gateway and closes the tunnel first, then connects again on a new background thread.
        /// </summary>
        public void ReconnectSite(VpnProxySite site)
        {
            if (!_keepConnecting)
            {
                return;
            }

            if (site.ProxySiteId != -1)
            {
                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
                Thread.Sleep(500);
                // -1 marks the site as not registered in the native proxy.
                site.ProxySiteId = -1;
                site.CloseTunnel(true);
                Log.Info("Reconnecting to Site: '" + site.Name + "'");
            }

            new Thread(() => { ConnectSite(site); }) { IsBackground = true }.Start();
            // The short pause spaces out the connect threads when Redeploy starts several sites in
            // a row.
            Thread.Sleep(50);
        }

        /// <summary>
        /// Retries site.Connect every 2 seconds until it succeeds, an SSL certificate, name or CRL
        /// error ends it, or _keepConnecting turns false.
        /// </summary>
        private void ConnectSite(VpnProxySite site)
        {
            if (_vpnDeployment == null)
            {
                Log.Info("Deployment had been aborted. Aborting connection to site " + site.Name);
                return;
            }

            while (_keepConnecting)
            {
                SslErrorCode connectError = site.Connect(_p12, _ca);
                if (connectError == SslErrorCode.NO_ERROR)
                {
                    Log.Info("Site '" + site.Name + "' connected. Registering in SdpProxy");

                    // The site handle comes back as param in control-packet callbacks and the
                    // device handle in close callbacks.
                    GCHandle siteHandle = GCHandle.Alloc(site);
                    GCHandle me = GCHandle.Alloc(this);

                    site.ProxySiteId = SdpProxyWrapper.sdp_proxy_add_gateway(_proxyPtr, site.Name ?? "", site.Ip4 ?? "", site.Ip6 ?? "", site.TunnelContext,
                        vpnCtrlCallback, GCHandle.ToIntPtr(siteHandle),
                        vpnCloseCallback, GCHandle.ToIntPtr(me));
                    Log.Info("Site '" + site.Name + "' registered in SdpProxy");

                    lock (_vpnProxySites)
                    {
                        // The map entry is added only after native registration. It is what
                        // Redeploy's wait loop and SendToServer look for.
                        _vpnProxySites[site.Name] = site;
                    }

                    Log.Info("Registering routes for '" + site.Name + "'");
                    foreach (string route in site.Routes)
                    {
                        // Routes have the form "address/prefix". An address part with a colon
                        // counts as IPv6, and a route is added only when the site has an address
                        // of that family.
                        string[] tokens = route.Split('/');
                        if ((tokens[0].IndexOf(':') == -1 && site.Ip4 != null) ||
                            (tokens[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Static route: " + route);
                        }
                    }

                    foreach (string route in site.ExcludedRoutes)
                    {
                        string[] tokens = route.Split('/');
                        if ((tokens[0].IndexOf(':') == -1 && site.Ip4 != null) ||
                            (tokens[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteExcludedRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Excluded route: " + route);
                        }
                    }

                    // Dynamic routes use the same family filter and are added as normal routes.
                    foreach (string route in site.DynamicRoutes)
                    {
                        string[] tokens = route.Split('/');
                        if ((tokens[0].IndexOf(':') == -1 && site.Ip4 != null) ||
                            (tokens[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Dynamic route: " + route);
                        }
                    }
                    // Leaves the retry loop after a successful registration.
                    break;
                }

                // Errors which are non-recoverable..
                if (connectError == SslErrorCode.ERR_CONNECT_CLIENT_CERT_ERROR ||
                    connectError == SslErrorCode.ERR_CONNECT_CA_CERT_ERROR ||
                    connectError == SslErrorCode.ERR_CONNECT_NAME_ERROR ||
                    connectError == SslErrorCode.ERR_CONNECT_CRL_ERROR)
                {
                    Log.Warn("Unrecoverable SSL Error while connecting with site. Aborting site connection");
                    break;
                }
                Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// Splits "address/prefix" on '/' and passes both parts with the native gateway id. It does
        /// nothing if the native proxy was never created.
        /// </summary>
        public void AddSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                string[] tokens = route.Split('/');
                Log.Debug($"Adding route {route} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_route(_proxyPtr, tokens[0], tokens[1], siteId);
            }
        }

        /// <summary>
        /// Same split and check as AddSiteRoute, for a route that must not go through the site.
        /// </summary>
        public void AddSiteExcludedRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                string[] tokens = route.Split('/');
                Log.Debug($"Adding Excluded route {route} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_excluded_route(_proxyPtr, tokens[0], tokens[1], siteId);
            }
        }

        /// <summary>
        /// Removes a route added by AddSiteRoute, with the same split on '/'.
        /// </summary>
        public void RemoveSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                string[] tokens = route.Split('/');
                Log.Debug($"Removing route {route} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_route(_proxyPtr, tokens[0], tokens[1], siteId);
            }
        }

        /// <summary>
        /// Removes a route added by AddSiteExcludedRoute, with the same split on '/'.
        /// </summary>
        public void RemoveSiteExcludedRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                string[] tokens = route.Split('/');
                Log.Debug($"Removing Excluded route {route} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_excluded_route(_proxyPtr, tokens[0], tokens[1], siteId);
            }
        }

        /// <summary>
        /// Body of the background thread. It blocks in sdp_proxy_run until sdp_proxy_stop is called
        /// from ProcessExit or the finalizer.
        /// </summary>
        private void SdpProxyLoop()
        {
            _proxyRunning = true;

            if (_proxyPtr != IntPtr.Zero && SdpProxyWrapper.sdp_proxy_run(_proxyPtr) != 0)
            {
                // A nonzero result from the native run throws on this background thread, where
                // nothing catches it.
                throw new ApplicationException("SdpProxy Aborted!");
            }

            _proxyRunning = false;
        }

        /// <summary>
        /// Static OS proxy settings captured in the constructor after any self-reference was
        /// cleared. Logout restores them when policy does not keep its own PAC URL.
        /// </summary>
        static OsProxyConfig _currentOsProxyConfig = null;
    }
}
