using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Activates the user action with the id, for example when the UI opens it.
    /// </summary>
    public class ActivateActionContractLogic : EmpowerContractLogic<UserActionContract>
    {
        public ActivateActionContractLogic(UserActionContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(UserActionContract contract, IViewAction viewAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            actionCenter.ActivateAction(contract.Id);
            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
