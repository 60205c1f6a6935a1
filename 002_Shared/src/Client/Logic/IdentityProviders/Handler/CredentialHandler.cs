using System;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// The token of a credential provider is its user name and password, which the user types in.
    /// </summary>
    public class CredentialHandler : ProviderHandler
    {
        private readonly CredentialProvider _provider;

        public CredentialHandler(CredentialProvider provider) : base(provider)
        {
            _provider = provider;
        }

        public override bool RenewToken(Action onTokenReceived, bool switchUser = false)
        {
            return !switchUser && _provider.Credentials != null && !_provider.Credentials.IsNullOrEmpty();
        }

        public override IUserAction CreateEnterPasswordAction(string actionId, string message, RemedyProperties remedyProperties, string groupId)
        {
            return new EnterPasswordCredentialsAction(actionId, message, remedyProperties, groupId);
        }

        public override RenewUserAction CreateRenewAction()
        {
            return new RenewCredentialsAction(_provider.Name);
        }
    }
}
