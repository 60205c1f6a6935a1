using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Tells the session that the user started the app shortcut with the id.
    /// </summary>
    public class AppTriggeredContractLogic : EmpowerContractLogic<AppTriggeredContract>
    {
        public AppTriggeredContractLogic(AppTriggeredContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(AppTriggeredContract contract, IViewAction viewAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            actionCenter.AppTriggered(contract.Id);
            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
