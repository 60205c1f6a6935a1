using System;
using System.IO;
using System.Net;
using System.Text;
using System.Linq;
using Shared.Ssl;
using Shared.Debug;
using Shared.Vpn;
using Shared.Utility;
using Shared.Utility.Url;
using System.Net.Sockets;
using Shared.Utility.Version;
using System.Runtime.Serialization;
using System.Collections.Generic;
using Shared.Client.Spa;
using Shared.Extensions;
using Newtonsoft.Json.Linq;

namespace Shared.Proxy
{
    [DataContract]
    public class VpnProxySite
    {
        const string _debugName = "VPN Proxy Site";

        private Vpn.VpnGateway _currentVpnGateway;

        private string _currentHost;
        private string _currentIP;

        private bool _tunnelRulesReady;
        private int _protocolVersion;
        private IntPtr _tunnelCtx = IntPtr.Zero;

        private ProxyVpnDevice _vpn;

        [DataMember]
        public string Name { get; }

        [DataMember(EmitDefaultValue = false)]
        public string Ip4 { get; }

        [DataMember(EmitDefaultValue = false)]
        public string Ip6 { get; }

        [DataMember]
        public List<string> Routes { get; }

        [DataMember]
        public List<Vpn.VpnGateway> Gateways { get; }

        [DataMember]
        public List<string> ExcludedRoutes { get; }

        [DataMember]
        public SpaConfigWithMode SpaConfigWithMode { get; }

        private List<string> _dynamicRoutes = new List<string>();
        private List<string> _dynamicExcludedRoutes = new List<string>();
        public List<string> DynamicRoutes => _dynamicRoutes;
        public List<string> DynamicExcludedRoutes => _dynamicExcludedRoutes;

        [DataMember]
        public bool EntitlementBasedRouting { get; }

        //
        // Id of the object in the ProxyVpnDevice
        //
        [DataMember]
        public long ProxySiteId { get; set; }

        byte[] fragmentPacket;
        uint fragmentPacketPos;
        uint fragmentTotalLength;
        byte fragmentSubtype;
        byte fragmentCompression;

        #region Interface

        public IntPtr TunnelContext => _tunnelCtx;

        const int CTRL_MSG_HDR_SIZE = 4;
        const int CTRL_COMPRESSION_HDR_SIZE = 1;
        const int CTRL_FRAGMENT_HDR_SIZE = 6;
        const int TLS_RECORD_SIZE = 0x4000;
        const int MAX_FRAGMENT_DATA_LEN = 65529;
        const int MAX_PACKET_SIZE = 65539;

        const Byte VpnTypeCtrl = 0xfa;

        const Byte VpnSubTypeReady = 0;
        const Byte VpnSubTypeStatistics = 1;
        const Byte VpnSubTypePing = 2;
        const Byte VpnSubTypePong = 3;
        const Byte VpnSubTypeRulesInPlace = 4;
        const Byte VpnSubTypeRoutes = 5;
        const Byte VpnSubTypeIpStates = 6;
        const Byte VpnSubTypeJsonRpc = 7;
        const Byte VpnSubTypeFragment = 8;
        const Byte VpnSubTypeAppHealth = 9;
        const Byte VpnSubTypeExcludedRoutes = 10;

        const byte Uncompressed = 0;
        const byte ZlibCompression = 2;

        const Byte IpRouteInet4 = 4;
        const Byte IpRouteInet6 = 6;

        public VpnProxySite(Vpn.VpnSite site, ProxyVpnDevice vpn)
        {
            this.Name = site.Name;
            this.Ip4 = site.Ip4;
            this.Ip6 = site.Ip6;
            this.Routes = site.Routes;
            this.Gateways = site.Gateways;
            this.ExcludedRoutes = site.ExcludedRoutes;
            this.SpaConfigWithMode = site.SpaConfigWithMode;
            this.EntitlementBasedRouting = site.EntitlementBasedRouting;

            this._tunnelRulesReady = false;
            this.ProxySiteId = -1;
            this._vpn = vpn;
        }

        private string Lookup(string host)
        {
            IPAddress address;
            if (IPAddress.TryParse(host, out address))
            {
                return host;
            }

            try
            {
                DNSLookup.Resolve(host, 10, out IPHostEntry hostEntry);
                Random r = new Random();
                // A random address from the lookup spreads connections across the host's
                // addresses.
                return hostEntry.AddressList[r.Next(0, hostEntry.AddressList.Length)].ToString();
            }
            catch (SocketException e)
            {
                SslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
            }
            catch (AggregateException ae)
            {
                ae.Handle((e) =>
                {
                    if (e is SocketException)
                    {
                        SslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
                        return true;
                    }
                    return false;
                });
            }
            catch (IOException e)
            {
                SslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
            }

            // An empty string means the lookup failed. AggregateException is rethrown when it
            // holds anything other than a SocketException.
            return "";
        }

        private string _entitlementToken = null;
        private string _claimsToken = null;
        private string _untrustedClaimsToken = null;
        private int _tokenVersion = 0;

        private void UpdateCachedTokens(string msg)
        {
            try
            {
                dynamic json = Newtonsoft.Json.JsonConvert.DeserializeObject(msg);
                string method = json["method"];

                Log.Debug(_debugName.CreateCallerLog($"Method: {method}"));

                if (method == "login" || method == "update-tokens")
                {
                    dynamic p = json["params"];

                    // A field missing from the message keeps the previously cached token.
                    _entitlementToken = p["entitlementToken"] ?? _entitlementToken;
                    _claimsToken = p["claimsToken"] ?? _claimsToken;
                    _untrustedClaimsToken = p["untrustedClaimsToken"] ?? _untrustedClaimsToken;

                    // The version is cached only when present. It is resent only when greater than
                    // 0.
                    if (p["version"] != null)
                    {
                        _tokenVersion = p["version"];
                    }

                    Log.Debug(_debugName.CreateCallerLog("Updated"));
                }
            }
            catch (Exception e)
            {
                Log.Debug(_debugName.CreateCallerLog($"UpdateCachedTokens, got exception: '${e}'"));
            }
        }

        private void ResendCachedTokens()
        {
            Log.Debug(_debugName.CreateCallerLog("Resending cached tokens"));

            JObject jtokens = new JObject();

            if (_entitlementToken != null)
            {
                jtokens.Add("entitlementToken", _entitlementToken);
            }

            if (_claimsToken != null)
            {
                jtokens.Add("claimsToken", _claimsToken);
            }

            if (_untrustedClaimsToken != null)
            {
                jtokens.Add("untrustedClaimsToken", _untrustedClaimsToken);
            }

            // Nothing is sent if no token has been cached.
            if (jtokens.Count > 0)
            {
                if (_tokenVersion > 0)
                {
                    jtokens.Add("version", _tokenVersion);
                }

                JObject jsonrpc = new JObject();
                jsonrpc.Add("jsonrpc", "2.0");
                jsonrpc.Add("method", "login");
                jsonrpc.Add("params", jtokens);
                jsonrpc.Add("id", 13377331);   //special id to avoid 8 bit limit and special code!

                // cache is false so the resent login is not parsed back into the cache.
                SendTo(jsonrpc.ToString(), cache: false);
            }
        }

        private void ResetCachedTokens()
        {
            _entitlementToken = null;
            _claimsToken = null;
            _untrustedClaimsToken = null;
            _tokenVersion = 0;
        }

        private Vpn.VpnGateway PickGateway()
        {
            // selects a random gateway, that hasn't failed within 30 seconds, based on the routing weights

            uint lowestUnhealthy = Gateways.Min((Vpn.VpnGateway gw) => gw.AppsUnhealthy);

            int total_weight = 0;

            foreach (Vpn.VpnGateway gw in Gateways)
            {
                // Candidates are gateways that have been dead for at least 30 seconds and are tied
                // at the lowest unhealthy count. Min above throws if Gateways is empty.
                if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30 && gw.AppsUnhealthy <= lowestUnhealthy)
                {
                    total_weight += gw.Weight;
                }
            }

            if (total_weight > 0)
            {
                // This is a weighted pick. For example, with weights 1 and 3, pick is in 0..3: a
                // pick of 0 selects the first gateway, and 1..3 selects the second.
                int pick = new Random().Next(0, total_weight);
                total_weight = 0;

                foreach (Vpn.VpnGateway gw in Gateways)
                {
                    if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30 && gw.AppsUnhealthy <= lowestUnhealthy)
                    {
                        total_weight += gw.Weight;
                        if (total_weight > pick)
                        {
                            return gw;
                        }
                    }
                }
            }

            // These fallbacks apply when no candidate has a positive weight. If the lowest count
            // is 0, the gateway that failed earliest is returned. Otherwise, the one with the
            // fewest unhealthy apps is returned.
            if (lowestUnhealthy == 0)
            {
                //
                // All gateways in this site are dead
                // Return the one that failed earliest
                //
                return Gateways.Aggregate((Vpn.VpnGateway)null,
                    (best, next) => (best is null || best.DeadAt > next.DeadAt) ? next : best,
                    best => best
                );
            }
            else
            {
                //
                // There were no healthy gateways, but there is atleast one that hasn't failed for 30+ seconds
                // Return the one with the lowest of AppsUnhealthy
                //
                return Gateways.Aggregate((Vpn.VpnGateway)null,
                    (best, next) => (best is null || best.AppsUnhealthy > next.AppsUnhealthy) ? next : best,
                    best => best
                );
            }
        }

        public SslErrorCode Connect(string p12, string ca)
        {
            // Health and failure state are cleared before connecting, so a failure below stamps a
            // fresh DeadAt. That stamp excludes this gateway from picks for 30 seconds.
            _currentVpnGateway = PickGateway();
            _currentVpnGateway.AppsTotal = 0;
            _currentVpnGateway.AppsUnhealthy = 0;
            _currentVpnGateway.AppsHealthTime = DateTime.MinValue;
            _currentVpnGateway.DeadAt = DateTime.MinValue;

            _currentIP = Lookup(_currentVpnGateway.Hostname);
            // The host is left empty when the gateway was given as a literal IP, so only the
            // address is passed to the connection.
            _currentHost = _currentIP != _currentVpnGateway.Hostname ? _currentVpnGateway.Hostname : "";

            Log.Info(_debugName.CreateCallerLog($"Connecting to Site '{this.Name}' using {_currentHost}:{_currentVpnGateway.Port} ({_currentIP}) with {_currentVpnGateway.Protocol}."));

            var bindToDevice = true;
            _tunnelCtx = SslWrapper.shim_connect(this.Name, _currentHost, _currentIP, _currentVpnGateway.Port, 30, bindToDevice, _currentVpnGateway.Protocol.Equals("dtls"), p12, ca,
                SpaConfigWithMode?.Mode.ToLower(), SpaConfigWithMode?.Name, SpaConfigWithMode?.Key, null, ApplicationVersion.Current().Version, out SslError err);

            if (_tunnelCtx != IntPtr.Zero && err.error_code == SslErrorCode.NO_ERROR)
            {
                _protocolVersion = SslWrapper.shim_get_protocol_version(_tunnelCtx);

                // Cached login tokens go out on the new tunnel before the site is reported as
                // connected.
                ResendCachedTokens();

                _vpn.SetSiteStatus(this.Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Connected, SslErrorCode.NO_ERROR, _protocolVersion);
                Log.Info(_debugName.CreateCallerLog($"Connection opened with {_currentHost} ({_currentIP})"));
            }
            else
            {
                _currentVpnGateway.DeadAt = DateTime.Now;
                _vpn.SetSiteStatus(this.Name, null, null, null, VpnSiteStatus.Down, err.error_code, 0);
                Log.Info(_debugName.CreateCallerLog($"Connection to {_currentHost} ({_currentIP}) failed: {err.error_code} - {err.error_text}"));

                // A context returned alongside an error is still released.
                if (_tunnelCtx != IntPtr.Zero)
                {
                    SslWrapper.shim_disconnect(_tunnelCtx);
                    _tunnelCtx = IntPtr.Zero;
                }
            }

            return err.error_code;
        }

        public void Logout()
        {
            if (_tunnelCtx != IntPtr.Zero)
                Log.Info(_debugName.CreateCallerLog($"Logging out from Site '{Name}'"));

            // Only the cached tokens are cleared; the tunnel stays as it is.
            ResetCachedTokens();
        }

        public void CloseTunnel(bool sendStatus = true)
        {
            if (sendStatus)
            {
                _vpn.SetSiteStatus(this.Name, null, null, null, VpnSiteStatus.Down, SslErrorCode.NO_ERROR, 0);
            }

            // Rules must be reported again by the gateway after any reconnect.
            _tunnelRulesReady = false;

            if (_tunnelCtx == IntPtr.Zero)
                return;

            Log.Info(_debugName.CreateCallerLog($"Closing VpnTunnel from Site '{Name}'"));

            // The field is cleared before disconnecting, so it no longer points at a context being
            // torn down.
            var ctx = _tunnelCtx;
            _tunnelCtx = IntPtr.Zero;

            SslWrapper.shim_disconnect(ctx);
        }

        private static bool IsIP4Routeable(byte[] addr)
        {
            // various non routable
            if (addr[0] == 0x00 ||
                addr[0] == 0x7f ||
                (addr[0] == 0xff && addr[1] == 0xff && addr[2] == 0xff && addr[3] == 0xff) ||  // 255.255.255.255
                (addr[0] & 0xf0) == 0xe0 ||  // 224/8, multicast
                (addr[0] == 169 && addr[1] == 254))  // 169.254/16
            {
                return false;
            }

            return true;
        }

        private static bool IsIP6Routeable(byte[] addr)
        {
            // No IPv6 multicast or link-local
            if (addr[0] == 0xff || (addr[0] == 0xfe && (addr[1] & 0xc0) == 0x80) ||
                (addr[0] == 0x20 && (addr[1] == 0x01 || addr[1] == 0x02)))    // 2001::* and 2002::*
            {
                return false;
            }

            int i = 0;
            // This finds the first non-zero byte, to detect :: (all zero) and ::1.
            for (i = 0; i < 16; i++)
            {
                if (addr[i] != 0x00)
                    break;
            }

            // Nor is it :: or ::1 (the loopback) since these are private address that
            // cannot be routed publicly
            if (i == 16 || (i == 15 && addr[15] == 0x01))
                return false;

            return true;
        }

        public void HandleControlPacket(Byte[] packet, int len, bool checkHeader = false)
        {
            // Every control packet has at least the 4-byte header: type, subtype and a 16-bit
            // length.
            if (len < CTRL_MSG_HDR_SIZE)
            {
                return;
            }

            int datalen;

            if (checkHeader)
            {
                // With checkHeader, the big-endian length in bytes 2..3 must equal len - 4
                // exactly, or the packet is ignored.
                UInt16 hlen = (UInt16)((packet[2] * 256) + packet[3]);
                if ((int)hlen + CTRL_MSG_HDR_SIZE != len)
                {
                    Log.Info(_debugName.CreateCallerLog("Invalid control packet."));
                    return;
                }

                datalen = (int)hlen;
            }
            else
            {
                datalen = len - CTRL_MSG_HDR_SIZE;
            }

            Byte subtype = packet[1];

            switch (subtype)
            {
                case VpnSubTypeReady:
                {
                    /* The datapath is ready now! */
                    Log.Debug(_debugName.CreateCallerLog("READY"));

                    _vpn.SetSiteStatus(this.Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Up, SslErrorCode.NO_ERROR, _protocolVersion);

                    break;
                }

                case VpnSubTypePing:
                {
                    /* Ping... Reply with PONG */
                    Log.Debug(_debugName.CreateCallerLog("PING"));

                    // The received buffer is reused with only the subtype changed, so the pong
                    // echoes the ping's payload and length.
                    packet[1] = VpnSubTypePong;

                    SslWrapper.shim_write(_tunnelCtx, packet, len);
                    Log.Debug(_debugName.CreateCallerLog("Sent PONG back"));

                    break;
                }

                case VpnSubTypePong:
                    /* PONG */
                    Log.Debug(_debugName.CreateCallerLog("PONG"));
                    break;

                case VpnSubTypeRulesInPlace:
                    /* Rules in place */
                    Log.Debug(_debugName.CreateCallerLog("RULES"));
                    if (!_tunnelRulesReady)
                    {
                        _tunnelRulesReady = true;
                    }
                    break;

                case VpnSubTypeJsonRpc:
                {
                    Log.Debug(_debugName.CreateCallerLog("JSONRPC"));

                    // The packet needs the compression byte plus at least one byte of payload.
                    if (datalen < 2)
                    {
                        Log.Debug(_debugName.CreateCallerLog("Empty JSONRPC Packet."));
                        return;
                    }

                    byte compression = packet[4];
                    Log.Debug(_debugName.CreateCallerLog($"Compression '{compression}'"));

                    byte[] payload = packet;
                    int start = 5;
                    datalen--;

                    switch (compression)
                    {
                        case ZlibCompression:
                        {
                            Log.Debug(_debugName.CreateCallerLog("Got compressed SendTo"));

                            // Decompression output is limited to 64 times the packed size.
                            // Anything that expands further makes shim_unpack fail, and the
                            // message is dropped.
                            byte[] unpack_buf = new byte[datalen * 64];

                            int uncomp_len = SslWrapper.shim_unpack(compression, payload, start, datalen, unpack_buf, unpack_buf.Length);
                            if (uncomp_len < 0)
                            {
                                Log.Debug(_debugName.CreateCallerLog("Failed to unpack SendTo"));
                                return;
                            }

                            payload = unpack_buf;
                            start = 0;
                            datalen = uncomp_len;

                            break;
                        }

                        case Uncompressed:
                            break;

                        default:
                            Log.Debug(_debugName.CreateCallerLog("Unsupported compression type"));
                            return;
                    }
                    _vpn.SendTo(Name, Encoding.UTF8.GetString(payload, start, datalen));
                    break;
                }

                case VpnSubTypeExcludedRoutes:
                case VpnSubTypeRoutes:
                {
                    Log.Debug(_debugName.CreateCallerLog("ROUTES"));

                    if (!this.EntitlementBasedRouting)
                    {
                        return;
                    }

                    // An empty routes message yields an empty list. That still reaches
                    // UpdateDynamicRoutes and withdraws every dynamic route of that kind.
                    byte compression = datalen > 0 ? packet[4] : Uncompressed;
                    Log.Debug(_debugName.CreateCallerLog($"Compression '{compression}'"));

                    byte[] payload = packet;
                    int start = 5;
                    int payload_length = datalen > 0 ? datalen - 1 : 0;

                    switch (compression)
                    {
                        case ZlibCompression:
                        {
                            Log.Debug(_debugName.CreateCallerLog("Got compressed routes"));

                            byte[] unpack_buf = new byte[payload_length * 64];

                            payload_length = SslWrapper.shim_unpack(compression, payload, start, payload_length, unpack_buf, unpack_buf.Length);
                            if (payload_length < 0)
                            {
                                Log.Debug(_debugName.CreateCallerLog("Failed to unpack routes"));
                                return;
                            }

                            payload = unpack_buf;
                            start = 0;

                            break;
                        }

                            case Uncompressed:
                            break;

                        default:
                            Log.Debug(_debugName.CreateCallerLog("Unsupported compression type"));
                            return;
                    }

                    List<string> routes = new List<string>();
                    int end = payload_length + start;

                    while (start < end)
                    {
                        /* Each route encoded as: [type][prefix len][prefix]        */
                        /* Type: 4 = IPv4, 6 = IPv6                                 */
                        /* Prefix len: 0-32 (IPv4), 0-128 (IPv6)                    */
                        /* Prefix: array of octets, as determined by prefix len     */

                        if (start + 2 > end)
                        {
                            Log.Debug(_debugName.CreateCallerLog($"Short route data in ROUTES message, {start}/{end}"));
                            break;
                        }

                        byte route_type = payload[start];
                        int route_len = payload[start + 1];
                        start += 2;

                        string newroute = null;

                        // The prefix is always read as a full 4 bytes (16 for IPv6), whatever the
                        // prefix length. Out-of-range lengths or unknown types stop parsing.
                        if (route_type == IpRouteInet4 && route_len < 33)
                        {
                            if (start + 4 > end)
                            {
                                Log.Debug(_debugName.CreateCallerLog($"Short IPv4 route data in ROUTES message, {start}/{end}"));
                                break;
                            }

                            byte[] adv_route = new byte[4];

                            Array.Copy(payload, start, adv_route, 0, 4);

                            // Routes are kept only if the site has an address of that family, a
                            // non-zero prefix length and a routeable address. Skipped entries
                            // still consume their bytes.
                            if (Ip4 != null && route_len > 0 && IsIP4Routeable(adv_route))
                            {
                                newroute = new IPAddress(adv_route) + "/" + route_len;
                            }

                            start += 4;
                        }
                        else if (route_type == IpRouteInet6 && route_len < 129)
                        {
                            if (start + 16 > end)
                            {
                                Log.Debug(_debugName.CreateCallerLog($"Short IPv6 route data in ROUTES message, {start}/{end}"));
                                break;
                            }

                            byte[] adv_route = new byte[16];

                            Array.Copy(payload, start, adv_route, 0, 16);

                            if (Ip6 != null && route_len > 0 && IsIP6Routeable(adv_route))
                            {
                                newroute = new IPAddress(adv_route) + "/" + route_len;
                            }

                            start += 16;
                        }
                        else
                        {
                            // Parsing stops here, but routes read before this point are still
                            // applied below.
                            Log.Debug(_debugName.CreateCallerLog("Got illegal address family"));
                            break;
                        }

                        if (newroute != null && !routes.Exists((string x) => x.Equals(newroute)))
                        {
                            routes.Add(newroute);
                            Log.Debug("Got dynamic route: " + newroute);
                        }
                    }

                    // Routes and excluded routes share this case, so the subtype byte decides
                    // which set is replaced.
                    UpdateDynamicRoutes(routes, packet[1] == VpnSubTypeExcludedRoutes);

                    break;
                }

                case VpnSubTypeFragment:
                {
                    // A fragment must be longer than the message, compression and fragment headers
                    // combined. Anything shorter also discards any partial reassembly.
                    if (len <= CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE)
                    {
                        Log.Debug(_debugName.CreateCallerLog("Too short fragment"));
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                        return;
                    }

                    // Bytes 6..9 hold the count of bytes still to follow, big-endian.
                    UInt32 restLength = GetUInt32(packet, CTRL_MSG_HDR_SIZE + 2);

                    UInt32 dataLength = (UInt32)(len - CTRL_MSG_HDR_SIZE - CTRL_FRAGMENT_HDR_SIZE);

                    if (fragmentPacketPos == 0)
                    {
                        // The first fragment announces the bytes still to come, so total = rest +
                        // this chunk. Capping total plus the 5 header bytes at int.MaxValue keeps
                        // the later int casts and array sizes from overflowing.
                        if ((ulong)restLength + dataLength > (ulong)(int.MaxValue - CTRL_MSG_HDR_SIZE - CTRL_COMPRESSION_HDR_SIZE))
                        {
                            Log.Debug(_debugName.CreateCallerLog("Invalid fragment length"));
                            fragmentPacketPos = 0;
                            fragmentPacket = null;
                            return;
                        }

                        fragmentSubtype = packet[CTRL_MSG_HDR_SIZE];
                        fragmentCompression = packet[CTRL_MSG_HDR_SIZE + 1];
                        fragmentTotalLength = restLength + dataLength;
                        // Only the first chunk is allocated up front, and the buffer grows as
                        // fragments arrive. This means a large announced total does not reserve
                        // memory before the data shows up.
                        fragmentPacket = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + dataLength];
                    }
                    else if (   packet[CTRL_MSG_HDR_SIZE] != fragmentSubtype
                             || packet[CTRL_MSG_HDR_SIZE + 1] != fragmentCompression
                             || (ulong)(fragmentTotalLength - fragmentPacketPos) != (ulong)restLength + dataLength)
                    {
                        /* Something does not match...  Out of order fragment? */
                        Log.Debug(_debugName.CreateCallerLog("Out of order fragment"));
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                        return;
                    }

                    long neededLength = (long)CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentPacketPos + dataLength;
                    if (fragmentPacket.Length < neededLength)
                    {
                        long fullLength = (long)CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentTotalLength;
                        // The buffer grows by doubling, but never past header + total. For
                        // example, with a total of 200000 and a first chunk of 65529, the buffer
                        // starts at 65534. The second chunk needs 131063, so it grows to 131068,
                        // which stays under the cap of 200005.
                        Array.Resize(ref fragmentPacket, (int)Math.Min(fullLength, Math.Max(neededLength, 2L * fragmentPacket.Length)));
                    }

                    Array.Copy(packet,
                               CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE,
                               fragmentPacket,
                               CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentPacketPos,
                               dataLength);

                    fragmentPacketPos += dataLength;

                    // if not last fragment then we wait until we get  next one
                    if (fragmentPacketPos == fragmentTotalLength)
                    {
                        // The rebuilt packet has a zero length field and is passed without
                        // checkHeader, so its size comes from len. Byte 4 holds the compression
                        // flag that the JSON-RPC and routes cases read.
                        fragmentPacket[0] = VpnTypeCtrl;
                        fragmentPacket[1] = fragmentSubtype;
                        (fragmentPacket[2], fragmentPacket[3]) = (0, 0);
                        fragmentPacket[4] = fragmentCompression;

                        HandleControlPacket(fragmentPacket, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (int)fragmentTotalLength);
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                    }
                }
                break;

                case VpnSubTypeAppHealth:
                    // Health reports matter only when there is another gateway to move to.
                    if (Gateways.Count <= 1)
                    {
                        break;
                    }

                    // The payload is a compression byte followed by two big-endian uint32 values:
                    // total apps at offset 5 and unhealthy apps at offset 9.
                    if (datalen == 9)
                    {
                        _currentVpnGateway.AppsTotal = GetUInt32(packet, 5);
                        _currentVpnGateway.AppsUnhealthy = GetUInt32(packet, 9);
                        _currentVpnGateway.AppsHealthTime = DateTime.Now;

                        Log.Info(_debugName.CreateCallerLog($"[{_currentVpnGateway.Id}] Got AppHealth {_currentVpnGateway.AppsUnhealthy}/{_currentVpnGateway.AppsTotal}"));

                        if (!CheckAppHealth())
                        {
                            // pick another gateway
                            _vpn.ReconnectSite(this);
                        }
                    }
                    else
                    {
                        Log.Warn(_debugName.CreateCallerLog("Bad apphealth message"));
                    }

                    break;
            }
        }

        public bool CheckAppHealth()
        {
            // Also check other gateways health expiry here...

            DateTime now = DateTime.Now;

            foreach (Vpn.VpnGateway gw in Gateways)
            {
                if (gw.AppsHealthTime > DateTime.MinValue)
                {
                    // Health data older than 10 minutes is forgotten, so a gateway is not avoided
                    // forever for an old report.
                    if (now.Subtract(gw.AppsHealthTime).TotalSeconds > 600)
                    {
                        Log.Info(_debugName.CreateCallerLog($"Reset AppHealth for gateway with id '{gw.Id}'"));

                        gw.AppsTotal = 0;
                        gw.AppsUnhealthy = 0;
                        gw.AppsHealthTime = DateTime.MinValue;
                    }
                }
            }

            // Service should be ok if current gateway is healthiest
            // Or if other gateways havent been tried in atleast 2 minutes

            foreach (Vpn.VpnGateway gw in Gateways)
            {
                // A gateway that has not failed in the last 2 minutes and reports fewer unhealthy
                // apps makes the current one count as unhealthy, which triggers a reconnect.
                if (now.Subtract(gw.DeadAt).TotalSeconds > 120 && gw.AppsUnhealthy < _currentVpnGateway.AppsUnhealthy)
                {
                    Log.Warn(_debugName.CreateCallerLog("Unhealthy gateway detected"));
                    return false;
                }
            }

            return true;
        }

        #endregion

        #region Private

        private UInt32 GetUInt32(Byte[] x, Int32 pos)
        {
            // This reads a big-endian uint32 and needs 4 bytes from pos.
            return ((UInt32)(x[pos]) << 24) +
                   ((UInt32)(x[pos + 1]) << 16) +
                   ((UInt32)(x[pos + 2]) << 8) +
                   ((UInt32)(x[pos + 3]));
        }

        void UpdateDynamicRoutes(List<string> routes, bool excluded)
        {
            List<string> currentRoutes = excluded ? _dynamicExcludedRoutes : _dynamicRoutes;

            // Routes missing from the new list are withdrawn from the device.
            foreach (string route in currentRoutes)
            {
                if (!routes.Exists((string x) => x.Equals(route)))
                {
                    Log.Debug(_debugName.CreateCallerLog("Route '" + route + "' was removed, removing from " + nameof(ProxyVpnDevice)));
                    if (excluded)
                    {
                        _vpn.RemoveSiteExcludedRoute(ProxySiteId, route);
                    }
                    else
                    {
                        _vpn.RemoveSiteRoute(ProxySiteId, route);
                    }
                }
            }

            foreach (string route in routes)
            {
                // New routes are added unless already present, or unless they are one of the
                // site's static Routes.
                if (!currentRoutes.Exists((string x) => x.Equals(route)) && !Routes.Exists((string x) => x.Equals(route)))
                {
                    Log.Debug(_debugName.CreateCallerLog("Route '" + route + "' was added, updating in " + nameof(ProxyVpnDevice)));
                    if (excluded)
                    {
                        _vpn.AddSiteExcludedRoute(ProxySiteId, route);
                    }
                    else
                    {
                        _vpn.AddSiteRoute(ProxySiteId, route);
                    }
                }
            }

            // The new list replaces the old one, so it becomes the baseline for the next update.
            if (excluded)
            {
                _dynamicExcludedRoutes = routes;
            }
            else
            {
                _dynamicRoutes = routes;
            }
        }
        #endregion

        /*
         * Returns true if successful
         * Returns false if too big message for DTLS or if writing to the tunnel fails
         */

        public bool SendTo(string msg, bool cache = true)
        {
            if (cache == true)
            {
                UpdateCachedTokens(msg);
            }

            byte[] inbuf = Encoding.UTF8.GetBytes(msg);
            int inlen = inbuf.Length;
            // The message gets the 4-byte control header and a compression byte before the
            // payload.
            byte[] msgbuf = new byte[inlen + 5];    // 4 bytes header + 1 compression
            msgbuf[0] = VpnTypeCtrl;
            msgbuf[1] = VpnSubTypeJsonRpc;
            msgbuf[4] = Uncompressed;

            System.Buffer.BlockCopy(inbuf, 0, msgbuf, 5, inlen);

            if (inlen > 100)
            {
                int compressed_length = SslWrapper.shim_pack(ZlibCompression, inbuf, inlen, msgbuf, 5, inlen);
                if (compressed_length > 0)
                {
                    inlen = compressed_length;
                    msgbuf[4] = ZlibCompression;
                }
            }

            inlen++;    // +1 for compression flag

            bool status = false;
            // A control message over one 16 KiB TLS record cannot go over DTLS. DTLS is never
            // fragmented here, so such a message is dropped and false is returned.
            if ((inlen + CTRL_MSG_HDR_SIZE) > TLS_RECORD_SIZE && _currentVpnGateway.Protocol.Equals("dtls"))
            {
                /* Uhh...  Too large messages for DTLS - just fail */
                Log.Debug(_debugName.CreateCallerLog($"Packet size too large for DTLS: {inlen + CTRL_MSG_HDR_SIZE}"));
                return false;
            }
            else if (inlen > 0xffff)
            {
                status = true; // true until prove wrong ;-)

                int offset = 0;
                // This takes back the compression byte that was counted above. Fragments carry
                // only the payload from msgbuf[5] on, and byte 5 of every fragment holds the
                // compression flag.
                inlen--;
                byte[] fragbuf = new byte[MAX_PACKET_SIZE];

                while (offset < inlen)
                {
                    fragbuf[0] = VpnTypeCtrl;
                    fragbuf[1] = VpnSubTypeFragment;

                    int fragLength = inlen - offset;

                    if (fragLength > MAX_FRAGMENT_DATA_LEN)
                    {
                        fragLength = MAX_FRAGMENT_DATA_LEN;
                    }

                    // The length field covers the 6-byte fragment header plus the data. 65529 + 6
                    // = 65535 fits in 16 bits, and 4 + 65535 = 65539 is the buffer size.
                    fragbuf[2] = (byte)((fragLength + 6) / 256);
                    fragbuf[3] = (byte)((fragLength + 6) % 256);
                    fragbuf[4] = VpnSubTypeJsonRpc;
                    fragbuf[5] = msgbuf[4];

                    int restLength = inlen - offset - fragLength;
                    // This is the number of payload bytes still to follow this fragment,
                    // big-endian. The receiver adds it to this fragment's size to learn the total,
                    // and 0 marks the last fragment.
                    fragbuf[6] = (byte)((restLength >> 24) & 0xff); //Big endian;
                    fragbuf[7] = (byte)((restLength >> 16) & 0xff);
                    fragbuf[8] = (byte)((restLength >> 8) & 0xff);
                    fragbuf[9] = (byte)(restLength & 0xff);

                    System.Array.Copy(msgbuf, 5 + offset, fragbuf, 10, fragLength);

                    // Any short or failed write stops the loop and returns false. Fragments
                    // already written are not taken back.
                    int bytesWritten = _tunnelCtx != IntPtr.Zero ? SslWrapper.shim_write(_tunnelCtx, fragbuf, 10 + fragLength) : -1;
                    if (bytesWritten != (10 + fragLength))
                    {
                        status = false;
                        break;
                    }

                    offset += fragLength;
                }
            }
            else
            {
                // The 16-bit big-endian length covers the compression byte and the payload, but
                // not the 4-byte header.
                msgbuf[2] = (byte)(inlen / 256);
                msgbuf[3] = (byte)(inlen % 256);
                int bytesWritten = _tunnelCtx != IntPtr.Zero ? SslWrapper.shim_write(_tunnelCtx, msgbuf, inlen + CTRL_MSG_HDR_SIZE) : -1;
                status = bytesWritten == (inlen + CTRL_MSG_HDR_SIZE) ? true : false;
            }

            return status;
        }
    }
}
