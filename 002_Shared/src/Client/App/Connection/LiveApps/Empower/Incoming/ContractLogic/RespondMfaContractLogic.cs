using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Answers a second-factor prompt with the code from the request.
    /// </summary>
    public class RespondMfaContractLogic : EmpowerUserActionContractLogic<RespondMfaContract, OtpAction>
    {
        public RespondMfaContractLogic(RespondMfaContract contract) : base(contract)
        {
        }

        protected override void SetActionData(RespondMfaContract contract, OtpAction action)
        {
            action.Otp = contract.Pin;
        }
    }
}
