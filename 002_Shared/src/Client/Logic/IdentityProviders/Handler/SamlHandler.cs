using System;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Client.Service;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// SAML sign-in in the browser: the provider's redirect url is opened with the local callback as
    /// RelayState, and the SAML response posted back there becomes the provider's token.
    /// </summary>
    public class SamlHandler : ProviderHandler
    {
        private readonly ExternalAuthenticationHandler _externalAuthenticationHandler;
        private readonly bool _isRemedy;
        private SamlProvider _provider;
        private Action _onTokenReceived;

        public SamlHandler(SamlProvider provider, ExternalAuthenticationHandler externalAuthenticationHandler, bool autoSaml, bool isRemedy)
            : base(provider)
        {
            _provider = provider;
            _externalAuthenticationHandler = externalAuthenticationHandler;
            _isRemedy = isRemedy;
        }

        public override bool RenewToken(Action onTokenReceived, bool switchUser = false)
        {
            _onTokenReceived = onTokenReceived;
            _provider.DiscardToken();
            Navigate();
            return false;
        }

        /// <summary>
        /// Opens the browser again, for a user who closed it.
        /// </summary>
        public void Retry(SamlProvider provider)
        {
            _provider = provider;
            Navigate();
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
            return new RenewSamlTokenAction(_provider.Name);
        }

        private void Navigate()
        {
            if (string.IsNullOrEmpty(_provider.RedirectUrl))
            {
                throw new ErrorMessageException(DisplayMessages.SamlFailed);
            }

            var port = _externalAuthenticationHandler.Listen(this, HandleSamlToken, null);
            var callbackUrl = $"http://localhost:{port}{ExternalProviderService.SamlPath}";
            _externalAuthenticationHandler.OpenBrowserAndNavigate(
                ExternalAuthenticationHandler.AddQuery(_provider.RedirectUrl, "RelayState", callbackUrl), true, _isRemedy);
        }

        private void HandleSamlToken(SamlTokenContract token)
        {
            Log.Info($"SAML response received for '{_provider.Name}'.");
            _provider.Username = null;
            _provider.Token = string.IsNullOrEmpty(token.SamlResponse) ? null : token.SamlResponse;
            _onTokenReceived?.Invoke();
        }
    }
}
