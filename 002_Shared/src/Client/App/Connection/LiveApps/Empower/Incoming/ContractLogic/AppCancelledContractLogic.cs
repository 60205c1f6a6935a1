using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Tells the session that the user cancelled the start of the app shortcut with the id.
    /// </summary>
    public class AppCancelledContractLogic : EmpowerContractLogic<AppCancelledContract>
    {
        public AppCancelledContractLogic(AppCancelledContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(AppCancelledContract contract, IViewAction viewAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            actionCenter.AppCancelled(contract.Id);
            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
