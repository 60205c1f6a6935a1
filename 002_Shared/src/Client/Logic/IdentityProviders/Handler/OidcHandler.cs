using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Client.Service;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// OIDC authorization-code sign-in: the browser opens the provider's authorization url, the
    /// provider redirects to the local callback with a code, and the code is exchanged at the token
    /// endpoint for id, access and refresh tokens. The refresh token is kept in the secure storage,
    /// so a later sign-in or renewal can skip the browser.
    /// </summary>
    public class OidcHandler : ProviderHandler
    {
        private readonly OidcProvider _provider;
        private readonly ExternalAuthenticationHandler _externalAuthenticationHandler;
        private readonly ISecureStorage _secureStorage;
        private readonly bool _isRemedy;
        private readonly string _browserHost;
        private Action _onTokenReceived;
        private string _redirectUri;

        public OidcHandler(OidcProvider provider, ExternalAuthenticationHandler externalAuthenticationHandler, ISecureStorage secureStorage,
            bool autoSaml, bool isRemedy, string browserHost) : base(provider)
        {
            _provider = provider;
            _externalAuthenticationHandler = externalAuthenticationHandler;
            _secureStorage = secureStorage;
            _isRemedy = isRemedy;
            _browserHost = browserHost;
        }

        /// <summary>
        /// A sign-in uses the refresh token when there is one; a remedy or a switch of user always
        /// asks the provider.
        /// </summary>
        public override bool RenewToken(Action onTokenReceived, bool switchUser = false)
        {
            _onTokenReceived = onTokenReceived;
            _provider.DiscardToken();
            if (!_isRemedy && !switchUser && RenewUsingRefreshTokenOnly())
            {
                return true;
            }

            Navigate(switchUser);
            return false;
        }

        /// <summary>
        /// Opens the browser again, for a user who closed it.
        /// </summary>
        public void Retry(bool switchUser)
        {
            Navigate(switchUser);
        }

        /// <summary>
        /// Renews the tokens with the refresh token alone. A refresh token the provider refuses is
        /// dropped.
        /// </summary>
        public bool RenewUsingRefreshTokenOnly()
        {
            try
            {
                var refreshToken = _provider.RefreshToken ??
                                   OidcRefreshToken.CreateFromJson(_secureStorage.FetchOidcRefreshToken(_provider.Name))?.RefreshToken;
                if (string.IsNullOrEmpty(refreshToken))
                {
                    return false;
                }

                RequestTokens(new NameValueCollection
                {
                    { "grant_type", "refresh_token" },
                    { "refresh_token", refreshToken },
                    { "client_id", _provider.ClientId },
                    { "scope", Scope }
                });
                Log.Info($"OIDC tokens of '{_provider.Name}' renewed with the refresh token.");
                return true;
            }
            catch (Exception e) when (e is WebException || e is IOException || e is FormatException || e is JsonException || e is OidcException)
            {
                Log.Warn($"OIDC refresh failed: '{e.Message}'");
                _provider.DiscardToken();
                _provider.RefreshToken = null;
                _secureStorage.RemoveOidcRefreshToken(_provider.Name);
                return false;
            }
        }

        public override void CleanUp()
        {
            _externalAuthenticationHandler.StopListening(this);
        }

        public override IUserAction CreateEnterPasswordAction(string actionId, string message, RemedyProperties remedyProperties, string groupId)
        {
            return new EnterPasswordExternalAction(actionId, _provider.Name, message, remedyProperties, groupId);
        }

        public override RenewUserAction CreateRenewAction()
        {
            return new RenewOidcTokenAction(_provider.Name);
        }

        private string Scope => string.IsNullOrEmpty(_provider.Scope) ? "openid" : _provider.Scope;

        /// <summary>
        /// A switch of user lets the user pick another account at the provider.
        /// </summary>
        private void Navigate(bool switchUser)
        {
            if (string.IsNullOrEmpty(_provider.AuthUrl) || string.IsNullOrEmpty(_provider.ClientId))
            {
                throw new ErrorMessageException(DisplayMessages.OidcFailed);
            }

            var port = _externalAuthenticationHandler.Listen(this, null, HandleAuthCode);
            var host = string.IsNullOrEmpty(_browserHost) ? "localhost" : _browserHost;
            _redirectUri = $"http://{host}:{port}{ExternalProviderService.OidcPath}";

            var url = ExternalAuthenticationHandler.AddQuery(_provider.AuthUrl, "response_type", "code");
            url = ExternalAuthenticationHandler.AddQuery(url, "client_id", _provider.ClientId);
            url = ExternalAuthenticationHandler.AddQuery(url, "redirect_uri", _redirectUri);
            url = ExternalAuthenticationHandler.AddQuery(url, "scope", Scope);
            if (switchUser)
            {
                url = ExternalAuthenticationHandler.AddQuery(url, "prompt", "select_account");
            }

            _externalAuthenticationHandler.OpenBrowserAndNavigate(url, false, _isRemedy);
        }

        private void HandleAuthCode(string code)
        {
            if (!string.IsNullOrEmpty(code))
            {
                try
                {
                    RequestTokens(new NameValueCollection
                    {
                        { "grant_type", "authorization_code" },
                        { "code", code },
                        { "redirect_uri", _redirectUri },
                        { "client_id", _provider.ClientId }
                    });
                    Log.Info($"OIDC tokens of '{_provider.Name}' received.");
                }
                catch (Exception e) when (e is WebException || e is IOException || e is JsonException || e is OidcException)
                {
                    Log.Warn($"OIDC token request failed: '{e.Message}'");
                    _provider.DiscardToken();
                }
            }

            _onTokenReceived?.Invoke();
        }

        /// <exception cref="OidcException">The answer holds no id or access token.</exception>
        private void RequestTokens(NameValueCollection form)
        {
            string answer;
            using (var client = new WebClient())
            {
                answer = Encoding.UTF8.GetString(client.UploadValues(_provider.TokenUrl, "POST", form));
            }

            var tokens = JObject.Parse(answer);
            var idToken = (string)tokens["id_token"];
            var accessToken = (string)tokens["access_token"];
            if (string.IsNullOrEmpty(idToken) || string.IsNullOrEmpty(accessToken))
            {
                throw new OidcException("The token endpoint answered without id or access token.");
            }

            _provider.IdToken = idToken;
            _provider.AccessToken = accessToken;
            _provider.RefreshToken = (string)tokens["refresh_token"] ?? _provider.RefreshToken;
            if (!string.IsNullOrEmpty(_provider.RefreshToken))
            {
                var stored = new OidcRefreshToken { RefreshToken = _provider.RefreshToken, Username = OidcProvider.ParseUserName(idToken) };
                _secureStorage.StoreOidcRefreshToken(_provider.Name, stored.ToJsonString());
            }
        }
    }
}
