using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Copies the whole credentials request onto the password sign-in action, including the
    /// remember and stored-credentials choices.
    /// </summary>
    public class LoginCredentialsContractLogic : EmpowerLoginActionContractLogic<LoginCredentialsContract, CredentialsLoginAction>
    {
        public LoginCredentialsContractLogic(LoginCredentialsContract contract) : base(contract)
        {
        }

        protected override void SetLoginActionData(CredentialsLoginAction action, LoginCredentialsContract contract)
        {
            // All four values are copied as given, with no check for empty or null values, so any
            // validation happens in the action.
            action.Username = contract.Username;
            action.Password = contract.Password;
            action.RememberMe = contract.RememberMe;
            action.UseStoredCredentials = contract.UseStoredCredentials;
        }
    }
}
