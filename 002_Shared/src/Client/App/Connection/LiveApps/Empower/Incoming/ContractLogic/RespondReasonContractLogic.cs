using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Answers a prompt that asks for a reason, copying the text given.
    /// </summary>
    public class RespondReasonContractLogic : EmpowerUserActionContractLogic<RespondReasonContract, ReasonAction>
    {
        public RespondReasonContractLogic(RespondReasonContract contract) : base(contract)
        {
        }

        protected override void SetActionData(RespondReasonContract contract, ReasonAction action)
        {
            action.Reason = contract.Reason;
        }
    }
}
