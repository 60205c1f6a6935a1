using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Deactivates the user action with the id, for example when the UI closes it.
    /// </summary>
    public class DeactivateActionContractLogic : EmpowerContractLogic<UserActionContract>
    {
        public DeactivateActionContractLogic(UserActionContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(UserActionContract contract, IViewAction viewAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            actionCenter.DeactivateAction(contract.Id);
            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
