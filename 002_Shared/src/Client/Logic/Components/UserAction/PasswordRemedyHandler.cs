using System.Security.Cryptography;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.UserAction
{
    /// <summary>
    /// Handles password re-entry challenges through typed credentials, a certificate signature or a
    /// token renewed from an external SAML or OIDC provider.
    /// </summary>
    public class PasswordRemedyHandler : UserActionLifeCycleHandler
    {
        public PasswordRemedyHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        /// <summary>
        /// Holds at most one provider handler, for the external renewal in progress; it is cleaned
        /// up before a new one is made and when the action is cancelled.
        /// </summary>
        private ProviderHandler _providerHandler = null;

        public override void Consume(IConsumable action, ConsumableProperties props)
        {
            if (action is RemedyEnterPassword remedy)
            {
                ProviderHandler providerHandler = Logic.CreateProviderHandler(remedy.RemedyProperties.ProviderId);
                if (providerHandler == null)
                {
                    return;
                }

                IUserAction requestAction = providerHandler.CreateEnterPasswordAction(remedy.ActionIdentifier, remedy.Message, remedy.RemedyProperties, remedy.GroupId);
                RequestAction(requestAction, props);

                requestAction.OnCancel += CleanUpProviderHandler;
            }
        }

        public void CleanUpProviderHandler()
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
        }

        private void HandleEnterPasswordExternalResult(EnterPasswordExternalAction action)
        {
            CleanUpProviderHandler();
            _providerHandler = Logic.CreateProviderHandler(action.RemedyProperties.ProviderId);
            try
            {
                _providerHandler?.RenewToken(() =>
                {
                    SamlProvider samlProvider = _providerHandler?.Provider as SamlProvider;
                    OidcProvider oidcProvider = _providerHandler?.Provider as OidcProvider;
                    // Fails only when the provider is known to have no token; a provider of
                    // neither type goes on to the next step and is then dropped without
                    // validation.
                    if ((samlProvider != null && samlProvider.Token == null) || oidcProvider?.HasTokens == false)
                    {
                        CleanUpProviderHandler();
                        action.ErrorMessage = new(Client.Resources.DisplayMessages.InternalError);
                        Logic.RequestNewInput(action, false);
                        return;
                    }

                    EnterPasswordInfo enterPasswordInfo = null;
                    if (samlProvider != null)
                    {
                        enterPasswordInfo = EnterPasswordInfo.Saml(action.RemedyProperties, samlProvider.Token);
                    }
                    else if (oidcProvider != null)
                    {
                        enterPasswordInfo = EnterPasswordInfo.Oidc(action.RemedyProperties, oidcProvider.IdToken);
                    }
                    CleanUpProviderHandler();
                    if (enterPasswordInfo == null)
                    {
                        return;
                    }

                    // The UI shows processing while validating, and RequestNewInput runs once more
                    // after RenewToken returns, whatever the callback did.
                    Logic.RequestNewInput(action, true);

                    ValidateEnterPassword(action, enterPasswordInfo);
                }, false);
            }
            catch (ErrorMessageException ex)
            {
                Log.Warn($"SAML token renewal failed '{ex.Message}'");
                action.ErrorMessage = ex.ErrorMessage;
            }

            Logic.RequestNewInput(action, false);
        }

        private void HandleEnterPasswordCredentialResult(EnterPasswordCredentialsAction credentialsAction)
        {
            EnterPasswordInfo enterPasswordInfo = EnterPasswordInfo.Credentials(credentialsAction.RemedyProperties, credentialsAction.Password);

            ValidateEnterPassword(credentialsAction, enterPasswordInfo);
        }

        private void HandleEnterPasswordCertificateResult(EnterPasswordCertificateAction certificateAction)
        {
            try
            {
                EnterPasswordInfo enterPasswordInfo = EnterPasswordInfo.Certificate(certificateAction.RemedyProperties, certificateAction.CreateSignedDataFunction.Invoke(certificateAction.Pin));
                ValidateEnterPassword(certificateAction, enterPasswordInfo);
            }
            catch (CryptographicCachedPinException ex)
            {
                Log.Info($"Failed to authenticate using cached PIN with reason '{ex.Message}'");
                Logic.Logout(new ErrorMessage(Client.Resources.DisplayMessages.InvalidCertificatePinError), true);
            }
            catch (CryptographicException ex)
            {
                certificateAction.ErrorMessage = new(ex.Message);
                Logic.RequestNewInput(certificateAction, false);
            }
        }

        private void ValidateEnterPassword(IUserAction enterPasswordAction, EnterPasswordInfo enterPasswordInfo)
        {
            if (Logic.ValidateEnterPassword(enterPasswordInfo, out ErrorMessage errorMessage))
            {
                ShowSuccessfulFeedback(enterPasswordAction);
            }
            else
            {
                enterPasswordAction.ErrorMessage = errorMessage;
                Logic.RequestNewInput(enterPasswordAction, false);
            }
        }

        public override void Process(IUserAction action)
        {
            // The checks are separate ifs rather than else-ifs; an action matching more than one
            // type is handled by each of them.
            if (action is EnterPasswordCredentialsAction credentialsAction)
            {
                HandleEnterPasswordCredentialResult(credentialsAction);
            }

            if (action is EnterPasswordExternalAction externalAction)
            {
                HandleEnterPasswordExternalResult(externalAction);
            }

            if (action is EnterPasswordCertificateAction certificateAction)
            {
                HandleEnterPasswordCertificateResult(certificateAction);
            }
        }
    }
}
