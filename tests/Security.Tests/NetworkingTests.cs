using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Proxy;
using Shared.Service.Interfaces;
using Shared.Utility.Json;
using Shared.Vpn;
using Xunit;

namespace Security.Tests
{
    public class NetworkingTests
    {
        private static SiteConfig Config(List<string> searchDomains, List<string> policyDomains, SpaConfig spa)
        {
            var site = new Site("site1", "S1", "10.0.0.2", null, new List<Gateway> { new Gateway("gw1", "gw.example:8443", "tls", 2050) },
                true, new List<string> { "10.1.0.0/16" }, new List<string>(), spa.ToSpaConfig());
            return new SiteConfig(new List<Site> { site })
            {
                DnsServers = new List<string> { "10.0.0.53" },
                DnsSearchDomains = searchDomains,
                PolicyDnsDomains = policyDomains,
                ClientCertificateP12 = "p12",
                CaCert = "ca"
            };
        }

        // The device's constructor starts the native proxy engine and takes over the user's proxy
        // settings; an object made without it (given only its empty site map) still takes control
        // frames and raises its events.
        private static (ProxyVpnDevice, VpnProxySite) SiteWithoutNativeProxy(bool entitlementBasedRouting)
        {
            var device = (ProxyVpnDevice)FormatterServices.GetUninitializedObject(typeof(ProxyVpnDevice));
            typeof(ProxyVpnDevice).GetField("_vpnProxySites", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(device, new Dictionary<string, VpnProxySite>());
            var site = new VpnSite("site1", "10.0.0.2", null, new List<string> { "10.9.0.0/16" }, new List<VpnGateway>(),
                new List<string>(), null, entitlementBasedRouting);
            return (device, new VpnProxySite(site, device));
        }

        private static byte[] Frame(byte subtype, byte[] payload)
        {
            var frame = new byte[4 + payload.Length];
            frame[0] = 0xfa;
            frame[1] = subtype;
            frame[2] = (byte)(payload.Length / 256);
            frame[3] = (byte)(payload.Length % 256);
            Array.Copy(payload, 0, frame, 4, payload.Length);
            return frame;
        }

        private static byte[] Bytes(params byte[][] parts)
        {
            var all = new List<byte>();
            foreach (var part in parts) all.AddRange(part);
            return all.ToArray();
        }

        [Fact]
        public void SiteConfigBecomesTheDeploymentJsonTheProxyDeviceReads()
        {
            var config = Config(new List<string> { "corp.example", "dns.server.10.0.0.1.default" }, new List<string>(), new SpaConfig { Name = "spa", Key = "k" });

            var deployment = Serializer.ToObject<VpnDeployment>(Serializer.ToJson(SiteConfigToDeploy.ConvertToVpnDeployment(config)));

            Assert.Equal(new[] { "10.0.0.53" }, deployment.DnsServers);
            Assert.Equal(new[] { "corp.example" }, deployment.SearchDomains);
            var site = Assert.Single(deployment.Sites);
            Assert.Equal(("site1", "10.0.0.2", true), (site.Name, site.Ip4, site.EntitlementBasedRouting));
            Assert.Equal("10.0.0.2", deployment.GetIP(true));
            Assert.Null(deployment.GetIP(false));
            Assert.Equal(("udp-tcp", "spa", "k"), (site.SpaConfigWithMode.Mode, site.SpaConfigWithMode.Name, site.SpaConfigWithMode.Key));
            var gateway = Assert.Single(site.Gateways);
            Assert.Equal(("gw1", "gw.example", 8443, "tls", 50), (gateway.Id, gateway.Hostname, gateway.Port, gateway.Protocol, gateway.Weight));
        }

        [Fact]
        public void PolicyDefaultDnsDomainReplacesDnsServersAndSearchDomains()
        {
            var policy = new List<string> { "dns.server.10.0.0.1.default", "corp.example" };
            var config = Config(new List<string> { "other.example" }, policy, new SpaConfig());

            var deployment = SiteConfigToDeploy.ConvertToVpnDeployment(config);

            Assert.Empty(deployment.DnsServers);
            Assert.Equal(policy, deployment.SearchDomains);
            Assert.Equal(SpaConfigWithMode.NoSpa, deployment.Sites[0].SpaConfigWithMode.Mode);
        }

        [Fact]
        public void GatewayJsonRpcFrameReachesTheWaitingControlChannelOfItsSite()
        {
            var (device, site) = SiteWithoutNativeProxy(false);
            var factory = new VpnDriverTextCommunicationFactory(new ProxyVpnDriver(device));
            var channel = factory.CreateTextMessageCommunication("site1");
            var otherSite = factory.CreateTextMessageCommunication("site2").ReadMessageAsync();
            var read = Task.Run(() => channel.ReadMessage());
            Thread.Sleep(200);

            var json = "{\"jsonrpc\":\"2.0\",\"method\":\"display-message\",\"params\":{\"text\":\"hi\"}}";
            var frame = Frame(7, Bytes(new byte[] { 0 }, Encoding.UTF8.GetBytes(json)));
            var badLength = (byte[])frame.Clone();
            badLength[3]++;
            site.HandleControlPacket(badLength, badLength.Length, true);
            site.HandleControlPacket(frame, frame.Length, true);

            Assert.True(read.Wait(5000));
            Assert.True(JToken.DeepEquals(JObject.Parse(json), JObject.Parse(read.Result)));
            Assert.False(otherSite.Wait(200));
        }

        [Fact]
        public void JsonRpcFragmentedAsTheClientFragmentsIsReassembled()
        {
            var (device, site) = SiteWithoutNativeProxy(false);
            var channel = new VpnDriverTextCommunicationFactory(new ProxyVpnDriver(device)).CreateTextMessageCommunication("site1");
            var text = "{\"jsonrpc\":\"2.0\",\"method\":\"reason\",\"params\":{\"text\":\"" + new string('x', 40) + "\"}}";
            var bytes = Encoding.UTF8.GetBytes(text);
            var first = 30;

            // [subtype 7][compression 0][bytes still to follow, u32 BE][data]
            site.HandleControlPacket(Frame(8, Bytes(new byte[] { 7, 0, 0, 0, 0, (byte)(bytes.Length - first) }, bytes.Take(first).ToArray())), first + 10, true);
            site.HandleControlPacket(Frame(8, Bytes(new byte[] { 7, 0, 0, 0, 0, 0 }, bytes.Skip(first).ToArray())), bytes.Length - first + 10, true);

            var read = channel.ReadMessageAsync();
            Assert.True(read.Wait(5000));
            Assert.True(JToken.DeepEquals(JObject.Parse(text), JObject.Parse(read.Result)));
        }

        [Fact]
        public void RoutesFrameKeepsRoutableNewRoutesOfTheSitesFamiliesAndLaterWithdrawsThem()
        {
            var (_, site) = SiteWithoutNativeProxy(true);
            var routes = Bytes(new byte[] { 0 },
                new byte[] { 4, 16, 10, 20, 0, 0 },
                new byte[] { 4, 8, 127, 0, 0, 0 },
                new byte[] { 4, 0, 10, 30, 0, 0 },
                new byte[] { 6, 64, 0x20, 0x03, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0 },
                new byte[] { 5, 8, 10, 40, 0, 0 },
                new byte[] { 4, 16, 10, 50, 0, 0 });

            site.HandleControlPacket(Frame(5, routes), routes.Length + 4, true);
            Assert.Equal(new[] { "10.20.0.0/16" }, site.DynamicRoutes);

            site.HandleControlPacket(Frame(5, new byte[0]), 4, true);
            Assert.Empty(site.DynamicRoutes);

            var (_, staticSite) = SiteWithoutNativeProxy(false);
            staticSite.HandleControlPacket(Frame(5, routes), routes.Length + 4, true);
            Assert.Empty(staticSite.DynamicRoutes);
        }

        [Fact]
        public void SiteStatusesAreHandedOnAsTheyWereSoALaterSiteChangesNothingTheBusinessLogicReads()
        {
            // The business logic reads the statuses on its own thread while the device's threads report the next site.
            var (device, _) = SiteWithoutNativeProxy(false);
            typeof(ProxyVpnDevice).GetField("_sites", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(device, new Sites());
            typeof(ProxyVpnDevice).GetField("_vpnDeployment", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(device, new VpnDeployment(new List<VpnSite>(), null, null, null, null, false));
            var handed = new List<Sites>();
            device.OnSiteStatusChanged += (sites, ip4, ip6) => handed.Add(sites);

            device.SetSiteStatus("site1", "gw1", null, "127.0.0.1", VpnSiteStatus.Connected, Shared.Ssl.SslErrorCode.NO_ERROR, 2);
            device.SetSiteStatus("site2", "gw2", null, "127.0.0.1", VpnSiteStatus.Connected, Shared.Ssl.SslErrorCode.NO_ERROR, 2);

            Assert.Equal(new[] { "site1" }, handed[0].Statuses.Keys);
            Assert.Equal(new[] { "site1", "site2" }, handed[1].Statuses.Keys);
        }

        [Fact]
        public void ProxyDriverConnectsDisposesAgainAndFailsChannelsWhoseSiteIsNotDeployed()
        {
            var (device, _) = SiteWithoutNativeProxy(false);
            var driver = new ProxyVpnDriver(device);
            var changes = new List<bool>();
            driver.OnConnectionChanged += connected => changes.Add(connected);

            driver.Connect();
            var channel = new VpnDriverTextCommunicationFactory(driver).CreateTextMessageCommunication("site1");
            channel.SendMessage("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"login\",\"params\":{}}\n");
            Assert.Throws<IOException>(() => channel.ReadMessage());
            channel.Dispose();
            Assert.Null(typeof(ProxyVpnDriver).GetField(nameof(ProxyVpnDriver.OnControlChannelMessageReceived), BindingFlags.NonPublic | BindingFlags.Instance).GetValue(driver));

            driver.Dispose();
            driver.Dispose();
            Assert.False(driver.Connected);
            driver.Connect();

            Assert.True(driver.Connected);
            Assert.Equal(new[] { true, false, true }, changes);
        }

        private class DriverPipe : ITextCommunicationFactory, ITextMessageCommunication
        {
            private readonly BlockingCollection<string> _toClient = new BlockingCollection<string>();
            private readonly List<JObject> _received = new List<JObject>();
            private string _partial = "";

            public ITextMessageCommunication Create() => this;

            public void Push(string json) => _toClient.Add(json);

            // Requests are answered at once, as a driver that accepts everything.
            public void SendMessage(string message)
            {
                _partial += message;
                int newline;
                while ((newline = _partial.IndexOf('\n')) >= 0)
                {
                    var sent = JObject.Parse(_partial.Substring(0, newline));
                    _partial = _partial.Substring(newline + 1);
                    lock (_received) _received.Add(sent);
                    if (sent["id"] != null)
                    {
                        Push(new JObject { ["jsonrpc"] = "2.0", ["id"] = sent["id"], ["result"] = null }.ToString(Formatting.None));
                    }
                }
            }

            public Task SendMessageAsync(string message)
            {
                SendMessage(message);
                return Task.CompletedTask;
            }

            public string ReadMessage() => _toClient.Take();
            public Task<string> ReadMessageAsync() => Task.Run(() => _toClient.Take());
            public void Dispose() => _toClient.CompleteAdding();

            public JObject Next(string method, int timeout = 5000)
            {
                JObject found = null;
                SpinWait.SpinUntil(() =>
                {
                    lock (_received)
                    {
                        found = _received.Find(sent => (string)sent["method"] == method);
                        return found != null && _received.Remove(found);
                    }
                }, timeout);
                return found;
            }
        }

        internal class SiteStatusSink : ISiteStatusProvider
        {
            public Sites Applied;
            public event SiteConfigUpdated OnSiteConfigUpdated { add { } remove { } }
            public event VpndDisconnectedDelegate OnVpndDisconnected { add { } remove { } }
            public event VpndConnectedDelegate OnVpndConnected { add { } remove { } }
            public SiteConfig SiteConfig { get; set; }
            public Sites Sites { set => Applied = value; }
            public bool TamperProofing => false;
            public string ProxyAutoConfigUrl => null;
            public bool ProxyAutoConfigPersist => false;
            public void AddDisconnectedSites(DisconnectedGateway disconnectedGateway) { }
            public void SetAllSitesDisconnected() { }
            public List<DisconnectedGateway> PopDisconnectedSites() => new List<DisconnectedGateway>();
            public bool WaitForPrerequisites() => false;
            public void Dispose() { }
        }

        [Fact]
        public void DriverModeLogicSendsTheConfigAndAppliesTheStatusTheDriverPushes()
        {
            var pipe = new DriverPipe();
            var driver = new VpnDriver(new VpnDriverCommunication(pipe));
            var provider = new SiteStatusSink { SiteConfig = Config(new List<string>(), new List<string>(), new SpaConfig()) };
            var logic = new VpnDriverLogic(driver, new Shared.Base.Types.Timeout(1), provider, null);
            var pushed = new ManualResetEventSlim();
            driver.OnSiteStatusChanged += (sites, ip4, ip6) => pushed.Set();

            logic.Process(1.0);

            Assert.True(driver.Connected);
            Assert.NotNull(pipe.Next("log-level"));
            Assert.Equal("site1", (string)pipe.Next("config")["params"]["sites"][0]["id"]);

            pipe.Push("{\"jsonrpc\":\"2.0\",\"method\":\"status\",\"params\":{\"id\":\"staticid\",\"sites\":{\"site1\":{\"gw-id\":\"gw1\",\"status\":\"up\",\"code\":0}}}}");
            Assert.True(pushed.Wait(5000));
            logic.Process(2.0);
            Assert.Equal(SiteState.Up, provider.Applied.Statuses["site1"].SiteState);
            Assert.Null(pipe.Next("config", 300));

            pipe.Push("{\"jsonrpc\":\"2.0\",\"method\":\"hello\"}");
            SpinWait.SpinUntil(() => driver.OutOfSync, 5000);
            logic.Process(3.0);
            Assert.NotNull(pipe.Next("config"));
            logic.Dispose();
        }
    }
}
