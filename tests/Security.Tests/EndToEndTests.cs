using System;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Shared.Client.Resources;
using Shared.Utility;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Tests run from the program's start: the proxy client as a process, the UI program's calls on its pipe, and the
    /// controller and gateway stand-ins as the README starts them.
    /// </summary>
    [Collection("Programs")]
    public class EndToEndTests : IClassFixture<StandIns>
    {
        private readonly StandIns _standIns;

        public EndToEndTests(StandIns standIns)
        {
            _standIns = standIns;
        }

        private UiLinkTests.UiClient SignedIn(ClientProcess client, bool newProfile = true)
        {
            var ui = client.ConnectUi();
            ui.Call("ready");
            if (newProfile)
            {
                ui.Call("setMimeUrl", _standIns.SetupUrls["local"], false);
                ui.Call("verifyUserApproval");
            }

            Models.Next(ui, Models.LoginAsked("credentials"));
            Assert.Equal(0, (int)ui.Call("loginCredentials", "ann", "ann-pass", false)["result"]);
            Models.Next(ui, Models.AllSitesUp);
            return ui;
        }

        /// <summary>
        /// A GET of http://HOST:PORT/ sent to the local proxy as a browser sends it (WebClient takes loopback addresses
        /// past any proxy); returns the whole answer.
        /// </summary>
        private static string ViaProxy(int proxyPort, string hostPort)
        {
            using (var proxy = new TcpClient("127.0.0.1", proxyPort))
            using (var stream = proxy.GetStream())
            {
                var request = Encoding.ASCII.GetBytes($"GET http://{hostPort}/ HTTP/1.1\r\nHost: {hostPort}\r\n\r\n");
                stream.Write(request, 0, request.Length);
                return new StreamReader(stream, Encoding.ASCII).ReadToEnd();
            }
        }

        [Fact]
        public void ProxyClientServesItsUiAndProxyAndEndsWithTheMainConnectionOrWithoutDeviceId()
        {
            using (var client = new ClientProcess("device-under-test"))
            {
                client.WaitForLog("Updating per-user proxy settings to PAC Url: http://localhost:");
                var ui = client.ConnectUi();

                ui.Call("ready");

                var model = ui.Next(message => (string)message["method"] == "setModel")["params"];
                Assert.Equal("setup", (string)model["view"]);
                Assert.False((bool)model["viewData"]["setup"]["isCreated"]);
                Assert.Equal("Lite", (string)model["appSettings"]["clientType"]);

                ui.Dispose();
                Assert.Equal(0, client.WaitForExit(20));
            }

            using (var client = new ClientProcess(null))
            {
                Assert.Equal(100, client.WaitForExit(30));
            }
        }

        [Fact]
        public void SetupUrlsAddProfilesWhoseCaMatchesTheFingerprintAndOthersAreRefused()
        {
            using (var client = new ClientProcess("device-setup-urls"))
            {
                var ui = client.ConnectUi();
                ui.Call("ready");
                var local = _standIns.SetupUrls["local"];
                var config = JObject.Parse(Base64UrlEncoder.Decode(local.Substring(local.LastIndexOf('/') + 1)));
                config["caFingerprint"] = new string('0', 64);
                var forged = local.Substring(0, local.LastIndexOf('/') + 1) + Base64UrlEncoder.Encode(config.ToString());

                Assert.Equal(DisplayMessages.InvalidCertificateError, (string)ui.Call("setMimeUrl", forged, false)["error"]["message"]);

                Assert.Equal("127.0.0.1-local", (string)ui.Call("setMimeUrl", local, false)["result"]["name"]);
                ui.Call("verifyUserApproval");
                Models.Next(ui, model => (string)model["view"] == "login");
                var saml = ui.Call("setMimeUrl", _standIns.SetupUrls["saml"], false)["result"];
                Assert.Equal("saml", (string)saml["identityProvider"]);
                Models.Next(ui, model => model["appSettings"]["profiles"].Count() == 2);

                ui.Call("removeProfile", (string)saml["id"]);
                Assert.Equal("local", (string)Models.Next(ui, model => model["appSettings"]["profiles"].Count() == 1)["appSettings"]["profiles"][0]["idp"]);
            }
        }

        [Fact]
        public void SignInConnectsEverySiteAndAfterARestartUsesTheStoredVpnCertificate()
        {
            var home = ClientProcess.NewHome();
            using (var client = new ClientProcess("device-sign-in", home))
            {
                var ui = client.ConnectUi();
                ui.Call("ready");
                ui.Call("setMimeUrl", _standIns.SetupUrls["local"], false);
                ui.Call("verifyUserApproval");
                Models.Next(ui, Models.LoginAsked("credentials"));

                ui.Call("loginCredentials", "ann", "wrong", false);
                Assert.Equal(DisplayMessages.InvalidPassword, (string)Models.Next(ui, model => model["viewData"]["login"]?["errorMessage"] != null)["viewData"]["login"]["errorMessage"]);

                ui.Call("loginCredentials", "ann", "ann-pass", false);
                Assert.True((bool)Models.Next(ui, Models.AllSitesUp)["sessionDetails"]["connected"]);
                _standIns.Gateways.ForEach(gateway => gateway.WaitForLog("accepted: user 'ann'"));

                ui.Dispose();
                Assert.Equal(0, client.WaitForExit(20));
            }

            using (var client = new ClientProcess("device-sign-in", home))
            {
                SignedIn(client, newProfile: false);
                client.WaitForLog("VPN certificate found in secure storage");
            }
        }

        [Fact]
        public void RequestToARoutedAddressPassesTheGatewayAndOthersGoDirect()
        {
            var routed = StandIns.WebServer("127.0.0.2", "site A");
            var other = StandIns.WebServer("127.0.0.1", "direct");
            using (var client = new ClientProcess("device-routing"))
            {
                var line = client.WaitForLog("proxy on localhost:");
                var ports = line.Substring(line.IndexOf("proxy on")).Split(':', ',').Where(part => part.All(char.IsDigit)).ToArray();
                SignedIn(client);

                Assert.EndsWith("\r\n\r\nsite A", ViaProxy(int.Parse(ports[0]), $"127.0.0.2:{routed}"));
                _standIns.Gateways[0].WaitForLog($"opened to 127.0.0.2:{routed}");
                Assert.EndsWith("\r\n\r\ndirect", ViaProxy(int.Parse(ports[0]), $"127.0.0.1:{other}"));
                client.WaitForLog($"GET 127.0.0.1:{other} direct");

                var pac = new WebClient().DownloadString($"http://127.0.0.1:{ports[1]}/proxy.pac");
                Assert.True(pac.Contains("\"127.0.0.2\", \"255.255.255.255\""), pac);
            }
        }
    }
}
