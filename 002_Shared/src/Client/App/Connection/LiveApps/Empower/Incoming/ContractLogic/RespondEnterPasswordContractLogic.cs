using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Answers a password prompt with the password from the request.
    /// </summary>
    public class RespondEnterPasswordContractLogic : EmpowerUserActionContractLogic<RespondCredentialsContract, EnterPasswordCredentialsAction>
    {
        public RespondEnterPasswordContractLogic(RespondCredentialsContract contract) : base(contract)
        {
        }

        protected override void SetActionData(RespondCredentialsContract contract, EnterPasswordCredentialsAction action)
        {
            action.Password = contract.Password;
        }
    }
}
