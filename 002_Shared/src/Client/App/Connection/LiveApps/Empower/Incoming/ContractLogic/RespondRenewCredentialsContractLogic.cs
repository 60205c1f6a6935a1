using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Answers a renew-credentials prompt; only the password is taken from the request.
    /// </summary>
    public class RespondRenewCredentialsContractLogic : EmpowerUserActionContractLogic<RespondCredentialsContract, RenewCredentialsAction>
    {
        public RespondRenewCredentialsContractLogic(RespondCredentialsContract contract) : base(contract)
        {
        }

        protected override void SetActionData(RespondCredentialsContract contract, RenewCredentialsAction action)
        {
            action.Password = contract.Password;
        }
    }
}
