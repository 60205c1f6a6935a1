using System;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Debug;
using Shared.Http.Header;

namespace Shared.Client.Service
{
    /// <summary>
    /// The local callback of external sign-in: the browser posts the SAML response to SamlPath and
    /// is redirected with the OIDC authorization code to OidcPath. Each result goes to the receiver
    /// set last.
    /// </summary>
    public class ExternalProviderService : IRestServerService
    {
        public const string SamlPath = "/saml";
        public const string OidcPath = "/oidc";

        private const string DonePage = "<html><body>Sign-in complete. You can close this window.</body></html>";
        private const string FailedPage = "<html><body>Sign-in failed. Please return to the application.</body></html>";

        private SamlTokenReceived _onSamlToken;
        private AuthCodeReceived _onAuthCode;

        public void SetReceivers(SamlTokenReceived onSamlToken, AuthCodeReceived onAuthCode)
        {
            _onSamlToken = onSamlToken;
            _onAuthCode = onAuthCode;
        }

        public Type PathToType(HttpUri path)
        {
            switch (path.Path)
            {
                case SamlPath:
                    return typeof(SamlTokenContract);
                case OidcPath:
                    return typeof(AuthCodeContract);
                default:
                    return null;
            }
        }

        public object Execute(string methodName, object contract, HttpHeaderDictionary headers)
        {
            switch (contract)
            {
                case SamlTokenContract samlToken when _onSamlToken != null:
                    _onSamlToken(samlToken);
                    return string.IsNullOrEmpty(samlToken.SamlResponse) ? FailedPage : DonePage;
                case AuthCodeContract authCode when _onAuthCode != null:
                    if (!string.IsNullOrEmpty(authCode.Error))
                    {
                        Log.Warn($"OIDC authorization failed: '{authCode.Error}' {authCode.ErrorDescription}");
                    }

                    _onAuthCode(authCode.Code);
                    return string.IsNullOrEmpty(authCode.Code) ? FailedPage : DonePage;
                default:
                    Log.Warn($"Unexpected sign-in callback on '{methodName}'.");
                    return FailedPage;
            }
        }
    }
}
