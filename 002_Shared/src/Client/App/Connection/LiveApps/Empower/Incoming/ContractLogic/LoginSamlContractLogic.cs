using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Starts an external single sign-on login, passing on whether to sign in as a different user.
    /// </summary>
    public class LoginSamlContractLogic : EmpowerLoginActionContractLogic<LoginSamlContract, ExternalLoginAction>
    {
        public LoginSamlContractLogic(LoginSamlContract contract) : base(contract)
        {
        }

        protected override void SetLoginActionData(ExternalLoginAction action, LoginSamlContract contract)
        {
            action.SwitchUser = contract.SwitchUser;
        }
    }
}
