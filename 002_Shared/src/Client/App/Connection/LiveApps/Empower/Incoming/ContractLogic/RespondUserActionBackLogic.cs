using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Steps back from a user action by clearing its errors and resending the state, without
    /// submitting.
    /// </summary>
    public class RespondUserActionBackLogic : EmpowerContractLogic<RespondGenericContract>
    {
        public RespondUserActionBackLogic(RespondGenericContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(RespondGenericContract contract, IViewAction viewAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            // The id must refer to a valid user action; otherwise the result of that check is
            // returned unchanged.
            if (!EmpowerDefaultUserActionContractLogic.ValidateUserActionBase(contract.Id, statusProvider, out IUserAction action, out var res))
            {
                return res;
            }

            action.RemoveErrorMessages();
            // The state is resent so the companion app sees the action without its errors.
            actionCenter.SendCurrentState();
            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
