using System;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.UserAction
{
    /// <summary>
    /// Renews sign-in tokens for the provider that triggered the renewal. Only one renewal runs at
    /// a time; _renewUserAction marks one in progress.
    /// </summary>
    public class RenewTokenHandler : UserActionLifeCycleHandler
    {
        private ProviderHandler _providerHandler;
        private Action _done;
        private RenewUserAction _renewUserAction;

        public RenewTokenHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        public override void Consume(Interfaces.IConsumable action, ConsumableProperties props)
        {
            if (!(action is TokenRenewalConsumable consumable))
            {
                return;
            }

            // A renewal is already pending, so this request is dropped and its Done callback is
            // never kept.
            if (_renewUserAction != null)
            {
                return;
            }

            // _done is stored before the provider handler lookup, so a failed lookup still leaves
            // this callback set but never calls it.
            _done = consumable.Done;

            // Guid.Empty selects the identity provider the logic was built with rather than
            // fetching one by id.
            _providerHandler = Logic.CreateProviderHandler(Guid.Empty);

            if (_providerHandler == null)
            {
                return;
            }

            // A silent refresh with the refresh token needs no prompt; on success the handler is
            // released and the caller is told at once.
            if (_providerHandler is OidcHandler oidc && oidc.RenewUsingRefreshTokenOnly())
            {
                //it worked
                CleanUpProviderHandler();
                _done();
                return;
            }

            _renewUserAction = _providerHandler.CreateRenewAction();
            RequestAction(_renewUserAction, props);
            
            // We have a logon session and any allowed SamlProvider knows how to do
            // its thing to get a new token. Just don't ask the user
            if (Logic.AppSettings.AutoSaml &&
                (_providerHandler.Provider is SamlProvider || _providerHandler.Provider is CertificateProvider || _providerHandler.Provider is OidcProvider))
            {
                // Submit will try to Renew the token.
                _renewUserAction.Submit();
                // The result is returned in TokenRenewalResult
            }
        }

        public override void Process(IUserAction action)
        {
            if (!(action is RenewUserAction))
            {
                return;
            }

            // A typed password replaces the stored one while the username is kept from the
            // existing credentials.
            if (action is RenewCredentialsAction renewCredentialAction
                && _providerHandler.Provider is CredentialProvider credentialProvider)
            {
                // set credentials
                credentialProvider.Credentials = new Credentials(credentialProvider.Credentials.Username, renewCredentialAction.Password);
            }

            // SAML and OIDC renewals run an external sign-in flow and finish through its callback,
            // not by calling _done here.
            if (action is RenewSamlTokenAction || action is RenewOidcTokenAction)
            {
                HandleExternal(action);
                return;
            }

            _done();
        }

        /// <summary>
        /// Starts the external renewal and refreshes the prompt; the callback runs when the flow
        /// ends, cleaning up and reporting completion.
        /// </summary>
        void HandleExternal(IUserAction action)
        {
            _providerHandler.RenewToken(() =>
            {
                _providerHandler?.CleanUp();

                // If we have done anything, the provider handler is not null and we
                // need to notify the activator that things are done.

                // user canceled or failed
                Logic.RequestNewInput(_renewUserAction, true);
                _done();
            }, false);

            Logic.RequestNewInput(action);
        }

        /// <summary>
        /// Completes a pending renewal. A null error means success: feedback is shown and all
        /// renewal state is cleared so a new renewal can start. Any error keeps the action pending
        /// and shows the error.
        /// </summary>
        public void TokenRenewalResult(ErrorMessage errorMessage)
        {
            if (_renewUserAction == null)
            {
                return;
            }

            if (errorMessage == null)
            {
                ShowSuccessfulFeedback(_renewUserAction);
                _renewUserAction = null;
                _done = null;
                CleanUpProviderHandler();
                return;
            }

            _renewUserAction.ErrorMessage = errorMessage;
            Logic.RequestNewInput(_renewUserAction);
        }

        /// <summary>
        /// Safe to call repeatedly; the handler is nulled so a second call does nothing.
        /// </summary>
        public void CleanUpProviderHandler()
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
        }
    }
}
