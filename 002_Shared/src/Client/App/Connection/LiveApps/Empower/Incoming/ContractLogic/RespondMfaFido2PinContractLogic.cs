using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Answers a FIDO2 PIN prompt; the request's Pin goes to Fido2Pin, not Otp.
    /// </summary>
    public class RespondMfaFido2PinContractLogic : EmpowerUserActionContractLogic<RespondMfaContract, OtpAction>
    {
        public RespondMfaFido2PinContractLogic(RespondMfaContract contract) : base(contract)
        {
        }

        protected override void SetActionData(RespondMfaContract contract, OtpAction action)
        {
            action.Fido2Pin = contract.Pin;
        }
    }
}
