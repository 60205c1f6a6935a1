using System;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// Gets a new token from one identity provider, and builds the prompts that ask the user for it.
    /// </summary>
    public abstract class ProviderHandler
    {
        public IdentityProvider Provider { get; }

        protected ProviderHandler(IdentityProvider provider)
        {
            Provider = provider;
        }

        /// <summary>
        /// True when the provider holds a new token on return; onTokenReceived is then not called.
        /// False when the token comes later: onTokenReceived runs once the provider answered,
        /// whether or not it delivered a token.
        /// </summary>
        /// <exception cref="Exceptions.ErrorMessageException">The renewal cannot start.</exception>
        public abstract bool RenewToken(Action onTokenReceived, bool switchUser = false);

        /// <summary>
        /// Ends a renewal that is still waiting; safe to call more than once.
        /// </summary>
        public virtual void CleanUp()
        {
        }

        public abstract IUserAction CreateEnterPasswordAction(string actionId, string message, RemedyProperties remedyProperties, string groupId);

        public abstract RenewUserAction CreateRenewAction();
    }
}
