using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Clears the error shown on the current view and pushes the new state back to the companion
    /// app.
    /// </summary>
    public class RemoveLoginErrorContractLogic : EmpowerContractLogic<RespondGenericContract>
    {
        public RemoveLoginErrorContractLogic(RespondGenericContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(RespondGenericContract contract, IViewAction viewAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            // Both calls tolerate null, so with no current view or session this still reports
            // success.
            viewAction?.RemoveErrorMessage();
            actionCenter?.SendCurrentState();

            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
