using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Nerdbank.Streams;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Factory;
using Shared.Client.Resources;
using Shared.Client.Service;
using Shared.Client.Tokens;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The UI link as the program joins it: App runs the business logic of a LogicFactory.Proxy
    /// and serves UI connections through LiveAppHandler; each test speaks JSON-RPC lines as the UI
    /// program does, over an in-memory stream pair.
    /// </summary>
    public class UiLinkTests : IDisposable
    {
        private readonly Storage _storage = new Storage();
        private readonly Listener _listener;
        private readonly App _app;
        private readonly Task _run;

        public UiLinkTests()
        {
            var factory = LogicFactory.Proxy(new AppConfiguration(new Settings(), _storage), null, new NullVersionUpdateLogic());
            _listener = new Listener(factory.EmpowerLiveAppFactory);
            _app = new App(factory, _listener);
            _run = Task.Run(_app.RunUntilExit);
        }

        public void Dispose()
        {
            _listener.Dispose(true);
            _run.Wait(TimeSpan.FromSeconds(10));
            _app.Dispose();
        }

        [Fact]
        public void ValidateUrlWithABadUrlAnswersTheError()
        {
            var error = _listener.Connect().Call("validateUrl", "https://host:no-port")["error"];

            Assert.Equal(EmpowerJsonRpcReturnCodes.CustomMessageErrorCode, (int)error["code"]);
            Assert.Equal(DisplayMessages.InvalidControllerUrl, (string)error["message"]);
        }

        [Fact]
        public void RespondForAnUnknownActionIdIsRefused()
        {
            var error = _listener.Connect().Call("respondMfaCode", "no-such-action", "123456")["error"];

            Assert.Equal(EmpowerJsonRpcReturnCodes.GeneralErrorCode, (int)error["code"]);
        }

        [Fact]
        public void ALongNameInMultiByteLettersCrossesTheLinkWhole()
        {
            var ui = _listener.Connect();
            var name = new string('\u6f22', 3000);

            Assert.Null(ui.Call("setDisplayName", name)["error"]);

            var model = ui.Next(message => (string)message["method"] == "setModel")["params"];
            Assert.Equal(name, (string)model["viewData"]["setup"]["displayName"]);
        }

        [Fact]
        public void OnlyTheFirstConnectionMayCallMainConnectionMethods()
        {
            var main = _listener.Connect();
            var second = _listener.Connect();

            Assert.Equal(-10, (int)second.Call("setDisplayName", "Laptop")["error"]["code"]);
            Assert.Null(second.Call("setLocale", "en-US")["error"]);
            Assert.Null(main.Call("setDisplayName", "Laptop")["error"]);
        }

        private class Listener : IServiceListenerFactory, IServiceListener
        {
            private readonly LiveAppHandler _handler;
            private readonly List<UiClient> _clients = new List<UiClient>();

            public Listener(EmpowerLiveAppFactory factory)
            {
                _handler = new LiveAppHandler(factory, App.DefaultQuitOnConnectionLost);
            }

            public IServiceListener CreateServiceListener() => this;

            public void Start()
            {
            }

            public UiClient Connect()
            {
                var (serverSide, uiSide) = FullDuplexStream.CreatePair();
                _handler.CreateLiveApp(new TextLineStreamToMessageCommunication(new StreamCommunication(serverSide)));
                var client = new UiClient(uiSide);
                _clients.Add(client);
                return client;
            }

            public void Dispose() => Dispose(false);

            public void Dispose(bool killConnections) => _clients.ForEach(client => client.Dispose());
        }

        internal class UiClient : IDisposable
        {
            private readonly Stream _stream;
            private readonly StreamReader _reader;
            private readonly List<JObject> _unread = new List<JObject>();
            private int _lastId;

            public UiClient(Stream stream)
            {
                _stream = stream;
                _reader = new StreamReader(stream, Encoding.UTF8);
            }

            public JObject Call(string method, params object[] args)
            {
                var id = ++_lastId;
                var line = JsonConvert.SerializeObject(new { jsonrpc = "2.0", id, method, @params = args }) + "\n";
                var bytes = Encoding.UTF8.GetBytes(line);
                _stream.Write(bytes, 0, bytes.Length);
                _stream.Flush();
                return Next(message => (int?)message["id"] == id);
            }

            public JObject Next(Func<JObject, bool> wanted)
            {
                while (!_unread.Any(wanted))
                {
                    var read = _reader.ReadLineAsync();
                    Assert.True(read.Wait(TimeSpan.FromSeconds(10)), "no message from the client");
                    _unread.Add(JObject.Parse(read.Result));
                }

                var message = _unread.First(wanted);
                _unread.Remove(message);
                return message;
            }

            public void Dispose() => _stream.Dispose();
        }

        private class StreamCommunication : ICommunication
        {
            private readonly Stream _stream;

            public StreamCommunication(Stream stream)
            {
                _stream = stream;
            }

            public void Send(byte[] data) => SendAsync(data).Wait();

            public async Task SendAsync(byte[] data)
            {
                await _stream.WriteAsync(data, 0, data.Length);
                await _stream.FlushAsync();
            }

            public byte[] Read(int extraTimeout = 0) => ReadAsync().Result;

            public async Task<byte[]> ReadAsync()
            {
                var buffer = new byte[4096];
                var count = await _stream.ReadAsync(buffer, 0, buffer.Length);
                if (count == 0)
                {
                    throw new IOException("The UI has closed the connection.");
                }

                return buffer.Take(count).ToArray();
            }

            public void Connect(string ipAddress = null)
            {
            }

            public void Dispose() => _stream.Dispose();
        }

        internal class Settings : ISettingsManager
        {
            public TimeoutSettings TimeoutSettings { get; } = TimeoutSettings.DefaultTimeouts;
            public Uri ControllerUrl { get; set; }
            public bool AutoStart { get; set; }
            public bool AutoSaml { get; set; }
            public string ScriptsPath => "";
            public bool HasPendingVersionUpdate { get; set; }
            public bool HasUserApproval { get; set; }
            public string DisplayName { get; set; }
            public string Profile { get; set; }
            public void Wipe() { }
        }

        internal class Storage : ISecureStorage
        {
            private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
            public event Action OnReload;

            private string Fetch(string key) => _values.TryGetValue(key, out var value) ? value : null;

            public void StoreCredentials(Credentials credentials, string profileId) { }
            public Credentials FetchCredentials(string profileId) => null;
            public void RemoveCredentials(string profileId) { }
            public string FetchOidcRefreshToken(string id) => Fetch("oidc " + id);
            public void StoreOidcRefreshToken(string id, string data) => _values["oidc " + id] = data;
            public void RemoveOidcRefreshToken(string id) => _values.Remove("oidc " + id);
            public void StoreOnBoardingCookie(string key, string value) => _values["cookie " + key] = value;
            public string FetchOnBoardingCookie(string key) => Fetch("cookie " + key);
            public void StoreCaCertificate(string hostname, string certificate) => _values["ca " + hostname] = certificate;
            public string FetchCaCertificate(string hostname) => Fetch("ca " + hostname);
            public void StoreNextCaCertificate(string hostname, string certificate) => _values["next " + hostname] = certificate;
            public string FetchNextCaCertificate(string hostname) => Fetch("next " + hostname);
            public void MigrateNextCaCertificate(string hostname, string previousPrefix, string nextPrefix) { }
            public void StoreClientCertificate(string name, string pkcs12) => _values["client " + name] = pkcs12;
            public string FetchClientCertificate(string name) => Fetch("client " + name);
            public void RemoveClientCertificate(string name) => _values.Remove("client " + name);
            public List<string> FetchProfileIds() => _values.Keys.Where(key => key.StartsWith("profile ")).Select(key => key.Substring(8)).ToList();
            public void StoreProfile(string id, string data) => _values["profile " + id] = data;
            public string LoadProfile(string id) => Fetch("profile " + id);
            public void RemoveProfile(string id) => _values.Remove("profile " + id);
            public void Wipe() => _values.Clear();
            public void Reload() => OnReload?.Invoke();
        }

        [Fact]
        public void SetMimeUrlStoresTheProfileOfAControllerWhoseCaMatchesTheUrl()
        {
            using (StartController(null, out var setupUrl))
            {
                var ui = _listener.Connect();
                ui.Call("ready");
                Assert.True((bool)ui.Call("validateUrl", setupUrl)["result"]);

                var profile = ui.Call("setMimeUrl", setupUrl, false)["result"];

                Assert.Equal("127.0.0.1-local", (string)profile["name"]);
                ui.Next(message => (string)message["method"] == "setModel" && (string)message["params"]["appSettings"]["selectedProfile"] == (string)profile["id"]);
                Assert.Equal("127.0.0.1-local", (string)ui.Call("validateUrl", setupUrl)["result"]["name"]);

                // A storage that reloads (as after a restored settings blob) keeps what it holds.
                var stored = _storage.FetchProfileIds();
                _storage.Reload();
                Assert.NotEmpty(stored);
                Assert.Equal(stored, _storage.FetchProfileIds());
            }
        }

        [Fact]
        public void SetMimeUrlWithAnotherCaFingerprintAnswersTheErrorAndStoresNothing()
        {
            using (StartController(new string('0', 64), out var setupUrl))
            {
                var ui = _listener.Connect();
                ui.Call("ready");

                var error = ui.Call("setMimeUrl", setupUrl, false)["error"];

                Assert.Equal(EmpowerJsonRpcReturnCodes.CustomMessageErrorCode, (int)error["code"]);
                Assert.Equal(DisplayMessages.InvalidCertificateError, (string)error["message"]);
                Assert.True((bool)ui.Call("validateUrl", setupUrl)["result"]);
            }
        }

        // ControllerTests' TLS test controller (its test PKI) and a setup URL for it with identity provider "local".
        private static IDisposable StartController(string caFingerprint, out string setupUrl)
        {
            var controller = new ControllerTests.TestController(ControllerTests.StandardAnswers());
            var config = Shared.Utility.Base64UrlEncoder.Encode("{\"caFingerprint\":\"" + (caFingerprint ?? ControllerTests.CaFingerprint) + "\",\"identityProviderName\":\"local\"}");
            setupUrl = "evsatix://" + controller.Url.Url.Authority + "/" + config;
            return controller;
        }
    }
}
