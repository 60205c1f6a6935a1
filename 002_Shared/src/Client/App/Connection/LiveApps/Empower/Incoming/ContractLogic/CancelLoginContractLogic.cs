using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Cancels the login on screen; its login handler decides what cancelling means.
    /// </summary>
    public class CancelLoginContractLogic : EmpowerContractLogic<EmptyContract>
    {
        public CancelLoginContractLogic(EmptyContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(EmptyContract contract, IViewAction viewAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            if (viewAction is not ILoginAction action)
            {
                return EmpowerJsonRpcReturnCodes.GeneralError;
            }

            action.Cancel();
            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
