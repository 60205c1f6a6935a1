using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Nerdbank.Streams;
using Newtonsoft.Json.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Service;
using Shared.Service.Configurator;
using Shared.Service.Configurator.Contracts;
using Shared.Service.Headless;
using StreamJsonRpc;
using Stratus.WindowsClient.Plap.Configuration;
using Stratus.WindowsClient.Plap.Login;
using Stratus.WindowsClient.Plap.RpcService;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.Updater;
using Windows.Shared.Resources;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The service modes as HeadlessApplication and PlapApplication build them: the configurator
    /// and SSO RPC services over ServiceSettingsManager and the service keychain.
    /// </summary>
    public class ServiceModeTests : IDisposable
    {
        private readonly Keychain _keychain = new Keychain("EvsaTixService:");
        private readonly ServiceSecureStorage _storage;
        private readonly ServiceSettingsManager _settings;

        public ServiceModeTests()
        {
            _storage = new ServiceSecureStorage(new CertificateManager("Evsatix"), _keychain);
            _settings = new ServiceSettingsManager(_storage, _keychain);
            _settings.RemoveCredentials();
        }

        public void Dispose() => _settings.RemoveCredentials();

        private static StatusProvider CreateStatusProvider(ISettingsManager settings, ISecureStorage storage, ClientType clientType, out Setup setup)
        {
            setup = new Setup(settings, storage, null);
            return new StatusProvider(clientType) { SetupLogic = new SetupLogic(setup, settings, null) };
        }

        [Fact]
        public void HeadlessConfiguratorRefusesChangesWhileSuspended()
        {
            var statusProvider = CreateStatusProvider(_settings, _storage, ClientType.Headless, out var setup);
            var platformTools = new Stratus.WindowsClient.SettingsManagement.AlwaysOnHeadlessPlatformTools { Pause = true };
            var uiHandler = new ServiceUiHandler(statusProvider, new SessionDetailsHandler(), _settings, platformTools);
            var service = (ConfiguratorJsonRpcService)new HeadlessConnectionFactory(new ConfigureParser(_settings, setup), uiHandler).CreateService();

            var sent = service.SendConfig(JObject.FromObject(new { username = "alice", password = "secret" }));

            Assert.False(sent.Success);
            Assert.StartsWith("Client is suspended", sent.Results.Single().Response);
            Assert.False(service.RequestReload().Success);
            Assert.False(service.RemoveConfig().Success);
            Assert.Empty(_settings.GetCredentials().Username);
        }

        [Fact]
        public void CredentialsNeedBothPartsAndLandInTheServiceSlot()
        {
            CreateStatusProvider(_settings, _storage, ClientType.Headless, out var setup);
            var parser = new ConfigureParser(_settings, setup);

            var refused = parser.ParseConfigureParams(new ConfigurationContract { Username = "alice" }).Single();
            Assert.False(refused.Success);
            Assert.Empty(_settings.GetCredentials().Username);

            Assert.True(parser.ParseConfigureParams(new ConfigurationContract { Username = "alice", Password = "secret" }).Single().Success);
            Assert.Equal("alice", _settings.GetCredentials().Username);
            Assert.Equal("secret", _storage.FetchCredentials("any profile").Password);
        }

        [Fact]
        public async Task PlapRefusesLoginBeforeInitialisation()
        {
            var storage = new PlapSecureStorage(new CertificateManager("Evsatix"), _keychain);
            var settings = new ServiceSettingsManager(storage, _keychain);
            var statusProvider = CreateStatusProvider(settings, storage, ClientType.Sso, out var setup);
            var sessions = new UserLoginContextHandler(statusProvider, null, settings);
            var serviceType = typeof(PlapLoginHandler).Assembly.GetType("Stratus.WindowsClient.Plap.RpcService.PlapJsonRpcService");
            var service = Activator.CreateInstance(serviceType, new PlapLoginHandler(statusProvider, settings), new ConfigureParser(settings, setup), sessions);
            var (serverSide, logonScreenSide) = FullDuplexStream.CreatePair();
            using var server = JsonRpc.Attach(serverSide, service);
            using var logonScreen = JsonRpc.Attach(logonScreenSide);

            var login = await logonScreen.InvokeAsync<GenericContract>("request-login", "alice", "CORP", "secret");

            Assert.False(login.Success);
            Assert.Equal("corp\\alice", sessions.PlapUser);
            Assert.False(storage.HasCredentials(string.Empty));
        }

        [Fact]
        public void PlapHandsTypedCredentialsOutOnce()
        {
            var storage = new PlapSecureStorage(new CertificateManager("Evsatix"), _keychain);
            storage.StoreCredentials(new Credentials("alice", "secret"), "profile");

            Assert.Equal("secret", storage.FetchCredentials("profile").Password);
            Assert.False(storage.HasCredentials("profile"));
        }

        [Fact]
        public async Task ServiceUpdateDeletesAnUnverifiedInstallerAndMayStartAgain()
        {
            var port = StandIns.FreePort();
            var url = $"http://127.0.0.1:{port}/setup.exe";
            using var http = new HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{port}/");
            http.Start();
            var release = new TaskCompletionSource<bool>();
            var serve = Task.Run(async () =>
            {
                var context = await http.GetContextAsync();
                await release.Task;
                var body = Encoding.ASCII.GetBytes("not a signed installer");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });
            var update = new WindowsHeadlessVersionUpdateLogic();
            var failed = new TaskCompletionSource<bool>();
            update.UpdateStateChanged += result =>
            {
                if (result.State == UpdateClientState.Error) failed.TrySetResult(true);
            };

            Assert.True(update.TriggerVersionUpdate(url));
            Assert.False(update.TriggerVersionUpdate(url));
            release.SetResult(true);

            Assert.Same(failed.Task, await Task.WhenAny(failed.Task, Task.Delay(TimeSpan.FromSeconds(20))));
            Assert.False(update.HasPendingVersionUpdate());
            Assert.False(File.Exists(Path.Combine(ProgramPaths.GetProgramDataPath("Evsatix"), "Update", "setup.exe")));
            Assert.True(update.TriggerVersionUpdate(url));
        }
    }
}
