using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Supplies a one-time code to a pending second-factor prompt during sign-in.
    /// </summary>
    public class LoginMfaCodeContractLogic : EmpowerContractLogic<LoginMfaCodeContract>
    {
        public LoginMfaCodeContractLogic(LoginMfaCodeContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(LoginMfaCodeContract contract, IViewAction viewAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            // Any other action type, or no action at all, is rejected with a general error and
            // nothing is submitted.
            if (viewAction is not OnBoardingOtpAction action)
            {
                return EmpowerJsonRpcReturnCodes.GeneralError;
            }

            action.Otp = contract.Pin;
            // Old error messages are cleared before submitting, so a new failure is not shown
            // beside a stale one.
            action.RemoveErrorMessages();
            action.Submit();

            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
