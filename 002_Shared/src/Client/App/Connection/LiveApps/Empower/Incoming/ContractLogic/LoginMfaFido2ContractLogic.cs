using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Confirms a FIDO2 second factor during sign-in; the request carries no data, so only a submit
    /// is triggered.
    /// </summary>
    public class LoginMfaFido2ContractLogic : EmpowerContractLogic<EmptyContract>
    {
        public LoginMfaFido2ContractLogic(EmptyContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(EmptyContract contract, IViewAction viewAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            // Only an OTP sign-in action is accepted; otherwise a general error is returned with
            // no side effects.
            if (viewAction is not OnBoardingOtpAction action)
            {
                return EmpowerJsonRpcReturnCodes.GeneralError;
            }
            
            // Errors are cleared before the submit so the prompt shows only the outcome of this
            // attempt.
            action.RemoveErrorMessages();
            action.Submit();

            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
