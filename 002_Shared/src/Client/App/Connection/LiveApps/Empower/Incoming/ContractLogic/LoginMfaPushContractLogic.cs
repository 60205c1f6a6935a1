using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Approves a push-based second factor during sign-in; the request is empty, so only a submit
    /// is triggered.
    /// </summary>
    public class LoginMfaPushContractLogic : EmpowerContractLogic<EmptyContract>
    {
        public LoginMfaPushContractLogic(EmptyContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(EmptyContract contract, IViewAction viewAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            // Without an OTP sign-in action on screen there is nothing to submit, so a general
            // error is returned.
            if (viewAction is not OnBoardingOtpAction action)
            {
                return EmpowerJsonRpcReturnCodes.GeneralError;
            }
            
            // Errors are cleared first so a stale failure does not remain visible after the new
            // submit.
            action.RemoveErrorMessages();
            action.Submit();

            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
