using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Nerdbank.Streams;
using Shared.Base.Stream.Interfaces;
using Shared.Client;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Http.Server;
using Shared.Http.Server.Interfaces;
using StreamJsonRpc;
using Xunit;

namespace Security.Tests
{
    public class ClientLogicTests
    {
        [Theory]
        [InlineData("LDAP", typeof(ConnectCredentialsLoginHandler))]
        [InlineData("saml", typeof(ConnectSamlLoginHandler))]
        [InlineData("oidc", typeof(ConnectOidcLoginHandler))]
        [InlineData("certificate", typeof(ConnectCertificateLoginHandler))]
        public void LoginHandlerIsChosenByTheProviderTypeTheControllerNames(string type, Type handlerType)
        {
            var contract = new ProviderNameObject { Name = "corp", Type = type, AuthUrl = "https://idp/auth", TokenUrl = "https://idp/token", ClientId = "client" };
            var loginData = new LoginData { IdentityProvider = IdentityProvider.CreateDefaultProviderFromContract(contract) };
            var factory = new LoginHandlerFactory(new ProviderHandlerFactory(new UiLinkTests.Storage()), new StatusProvider(ClientType.Lite), null, new UiLinkTests.Storage(), null, null);

            Assert.IsType(handlerType, factory.CreateFromProvider(loginData, new Session()));
        }

        [Fact]
        public void UnknownProviderTypeIsRefused()
        {
            var error = Assert.Throws<ErrorMessageException>(() =>
                IdentityProvider.CreateDefaultProviderFromContract(new ProviderNameObject { Name = "corp", Type = "kerberos" }));
            Assert.Equal(Shared.Client.Resources.DisplayMessages.InvalidIdentityProvider, error.Message);
        }

        [Fact]
        public void GatewayNotificationsEndAsConsumablesAtTheRemedyConsumer()
        {
            using (var channel = new GatewayChannel())
            {
                channel.Gateway.NotifyAsync("display-message", new { message = "Read the policy", actionIdentifier = "policy" }).Wait();
                channel.Gateway.NotifyAsync("remedy-actions-one-of", new
                {
                    groupId = "group",
                    displayName = "Finance",
                    actions = new object[]
                    {
                        new { type = "otp-authentication", message = "Code", actionIdentifier = "otp", claimSuffix = "mfa", providerId = "6f1c1b4e-7a3d-4c6b-9a52-0f1d2e3c4b5a" },
                        new { type = "reason", message = "Why?", actionIdentifier = "why", claimSuffix = "why" }
                    }
                }).Wait();

                var consumed = channel.Consumer.Take(3);
                var message = Assert.IsType<RemedyDisplayMessage>(consumed[0]);
                Assert.Equal(("Read the policy", "policy", null), (message.Message, message.ActionIdentifier, message.GroupId));
                var otp = Assert.IsType<RemedyOtp>(consumed[1]);
                Assert.Equal(("group", new Guid("6f1c1b4e-7a3d-4c6b-9a52-0f1d2e3c4b5a"), "Finance"), (otp.GroupId, otp.RemedyProperties.ProviderId, otp.RemedyProperties.DisplayName));
                var reason = Assert.IsType<RemedyReason>(consumed[2]);
                Assert.Equal(("group", "why"), (reason.GroupId, reason.RemedyProperties.ClaimSuffix));
            }
        }

        [Theory]
        [InlineData(0, typeof(SessionNotFoundException))]
        [InlineData(3, typeof(ClaimsTokenNeedsRefreshException))]
        [InlineData(8, typeof(NewClaimsTokenRequiredException))]
        [InlineData(6, typeof(NewEntitlementTokenRequiredException))]
        [InlineData(9, typeof(UntrustedClaimsTokenInvalidException))]
        public void GatewayErrorCodesBecomeTheClientsTokenExceptions(int code, Type exceptionType)
        {
            using (var channel = new GatewayChannel(code))
            {
                var claims = new ClaimsToken("claims", new ClaimsTokenInfo("claims-1", "CN=ann", "ann", DateTime.UtcNow.AddHours(1)));
                var entitlement = new EntitlementToken("entitlement", new EntitlementTokenInfo("entitlement-1", null, null, DateTime.UtcNow.AddHours(1)), default, null);

                var request = channel.Client.BeginLogin(claims, new UntrustedClaimsToken(), entitlement);
                Assert.True(SpinWait.SpinUntil(request.ResultCollected, 10000));

                var error = Assert.Throws(exceptionType, () => request.GetResult());
                if (error is TokenException tokenError)
                {
                    Assert.Equal(code == 6 ? "entitlement-1" : "claims-1", tokenError.TokenId);
                }
            }
        }

        [Fact]
        public void OidcSignInExchangesTheCallbackCodeAndALaterSignInUsesTheKeptRefreshToken()
        {
            var storage = new UiLinkTests.Storage();
            using (var idp = new TokenEndpoint(200))
            {
                var browser = new Browser();
                var provider = new OidcProvider("corp", "https://idp.example/auth?tenant=1", idp.Url, "client", null);
                var received = 0;

                Assert.False(new OidcHandler(provider, browser, storage, false, false, null).RenewToken(() => received++));

                Assert.Equal(1, received);
                Assert.StartsWith("https://idp.example/auth?tenant=1&response_type=code&client_id=client&redirect_uri=http%3A%2F%2Flocalhost%3A", browser.Opened.Single());
                Assert.Equal("authorization_code", idp.Forms.Single()["grant_type"]);
                Assert.Equal("the-code", idp.Forms.Single()["code"]);
                Assert.Equal((TokenEndpoint.IdToken, "access-1"), (provider.IdToken, provider.AccessToken));
                Assert.Equal(("refresh-1", "ann"), (OidcRefreshToken.CreateFromJson(storage.FetchOidcRefreshToken("corp")).RefreshToken, OidcRefreshToken.CreateFromJson(storage.FetchOidcRefreshToken("corp")).Username));

                var later = new OidcProvider("corp", "https://idp.example/auth", idp.Url, "client", null);
                Assert.True(new OidcHandler(later, browser, storage, false, false, null).RenewToken(() => received++));

                Assert.Single(browser.Opened);
                Assert.Equal(("refresh_token", "refresh-1"), (idp.Forms[1]["grant_type"], idp.Forms[1]["refresh_token"]));
                Assert.True(later.HasTokens);
            }
        }

        [Fact]
        public void RefusedRefreshTokenIsDroppedAndTheBrowserOpens()
        {
            var storage = new UiLinkTests.Storage();
            storage.StoreOidcRefreshToken("corp", new OidcRefreshToken { RefreshToken = "old", Username = "ann" }.ToJsonString());
            using (var idp = new TokenEndpoint(400))
            {
                var browser = new Browser { SendCode = false };
                var provider = new OidcProvider("corp", "https://idp.example/auth", idp.Url, "client", null);

                Assert.False(new OidcHandler(provider, browser, storage, false, false, null).RenewToken(() => { }));

                Assert.Null(storage.FetchOidcRefreshToken("corp"));
                Assert.Single(browser.Opened);
                Assert.False(provider.HasTokens);
            }
        }

        /// <summary>
        /// A gateway on the other end of the control channel the client's factory builds.
        /// </summary>
        private sealed class GatewayChannel : IDisposable
        {
            public readonly RecordingConsumer Consumer = new RecordingConsumer();
            public readonly JsonRpc Gateway;
            public readonly IControlChannelClient Client;

            public GatewayChannel(int loginErrorCode = 0)
            {
                var (clientSide, gatewaySide) = FullDuplexStream.CreatePair();
                Gateway = new JsonRpc(new NewLineDelimitedMessageHandler(gatewaySide, gatewaySide, new JsonMessageFormatter()), new LoginRefusal(loginErrorCode));
                Gateway.StartListening();
                var factory = new ControlChannelFactory(1, "site", "gateway", "test", new LineCommunicationFactory(clientSide), Consumer,
                    new NetworkingTests.SiteStatusSink(), new TokenProvider(), new ClientAppSource("site"));
                Client = factory.CreateControlChannelClient(null);
            }

            public void Dispose()
            {
                Client.Dispose();
                Gateway.Dispose();
            }
        }

        private sealed class LoginRefusal
        {
            private readonly int _code;
            public LoginRefusal(int code) => _code = code;

            [JsonRpcMethod("login", UseSingleObjectParameterDeserialization = true)]
            public bool Login(Newtonsoft.Json.Linq.JObject tokens) => throw new LocalRpcException("refused") { ErrorCode = _code };
        }

        private sealed class RecordingConsumer : IRemedyConsumer
        {
            private readonly BlockingCollection<IConsumable> _consumed = new BlockingCollection<IConsumable>();
            public void Consume(IConsumable consumable) => _consumed.Add(consumable);
            public void Consume(IConsumable consumable, ConsumableProperties props) => _consumed.Add(consumable);

            public List<IConsumable> Take(int count) =>
                Enumerable.Range(0, count).Select(_ => _consumed.TryTake(out var item, 10000) ? item : null).ToList();
        }

        private sealed class LineCommunicationFactory : ITextMessageCommunicationFactory, ITextMessageCommunication
        {
            private readonly Stream _stream;
            private readonly StreamReader _reader;

            public LineCommunicationFactory(Stream stream)
            {
                _stream = stream;
                _reader = new StreamReader(stream, Encoding.UTF8);
            }

            public ITextMessageCommunication CreateTextMessageCommunication(string id) => this;
            public void SendMessage(string message) => SendMessageAsync(message).Wait();

            public async Task SendMessageAsync(string message)
            {
                var bytes = Encoding.UTF8.GetBytes(message);
                await _stream.WriteAsync(bytes, 0, bytes.Length);
                await _stream.FlushAsync();
            }

            public string ReadMessage() => _reader.ReadLine() ?? throw new IOException("closed");
            public Task<string> ReadMessageAsync() => Task.Run(ReadMessage);
            public void Dispose() => _stream.Dispose();
        }

        /// <summary>
        /// Stands in for the browser: it follows the authorization url to the client's callback.
        /// </summary>
        private sealed class Browser : ExternalAuthenticationHandler
        {
            public readonly List<string> Opened = new List<string>();
            public bool SendCode = true;

            public override void OpenBrowserAndNavigate(string url, bool saml, bool remedy)
            {
                Opened.Add(url);
                if (!SendCode)
                {
                    return;
                }

                var redirect = Uri.UnescapeDataString(url.Split('&').Single(part => part.StartsWith("redirect_uri=")).Substring(13));
                using (var client = new WebClient())
                {
                    Assert.StartsWith("<html><body>Sign-in complete", client.DownloadString(redirect + "?code=the-code&state=x"));
                }
            }
        }

        private sealed class TokenEndpoint : IHttpExecutor, IDisposable
        {
            public static readonly string IdToken = "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"preferred_username\":\"ann\"}")).TrimEnd('=') + ".sig";
            public readonly List<Dictionary<string, string>> Forms = new List<Dictionary<string, string>>();
            private readonly int _status;
            private readonly HttpServer _server;

            public TokenEndpoint(int status)
            {
                _status = status;
                _server = new HttpServer(0, this);
                _server.Start();
            }

            public string Url => $"http://127.0.0.1:{_server.Port}/token";

            public HttpResponse Execute(HttpRequest request)
            {
                Forms.Add(Shared.Http.Header.HttpUri.ParseForm(Encoding.UTF8.GetString(request.Body)));
                var refresh = Forms.Count == 1 ? "refresh-1" : "refresh-2";
                return _status != 200
                    ? new HttpResponse(_status, "{\"error\":\"invalid_grant\"}")
                    : new HttpResponse(200, $"{{\"id_token\":\"{IdToken}\",\"access_token\":\"access-{Forms.Count}\",\"refresh_token\":\"{refresh}\"}}", "application/json");
            }

            public void Dispose() => _server.Stop();
        }

        private sealed class Session : ISessionSettingsProvider
        {
            public IActionCenter ActionCenter { get; } = new ActionCenter(new DummyShortcutHandler());
            public SessionDetailsHandler SessionDetailsHandler { get; } = new SessionDetailsHandler();
            public ControllerDefinedClientSettings ClientSettings => null;
        }
    }
}
