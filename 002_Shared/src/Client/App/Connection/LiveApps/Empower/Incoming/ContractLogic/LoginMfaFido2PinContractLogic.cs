using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Supplies the FIDO2 PIN to a pending sign-in prompt, reusing the one-time code contract's Pin
    /// field.
    /// </summary>
    public class LoginMfaFido2PinContractLogic : EmpowerContractLogic<LoginMfaCodeContract>
    {
        public LoginMfaFido2PinContractLogic(LoginMfaCodeContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(LoginMfaCodeContract contract, IViewAction viewAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            // Rejects the request unless the current action is an OTP sign-in action.
            if (viewAction is not OnBoardingOtpAction action)
            {
                return EmpowerJsonRpcReturnCodes.GeneralError;
            }

            // The value goes to Fido2Pin, not Otp, even though the contract is the one used for
            // codes.
            action.Fido2Pin = contract.Pin;
            action.RemoveErrorMessages();
            action.Submit();
            
            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
