using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Retries a push approval by restarting the pending second-factor action before the normal
    /// response handling runs.
    /// </summary>
    public class RespondMfaPushContractLogic : EmpowerUserActionContractLogic<UserActionContract, OtpAction>
    {
        public RespondMfaPushContractLogic(UserActionContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(UserActionContract contract, IViewAction viewAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            // Deactivating and then activating the same id restarts the action; the order matters
            // because activation follows the teardown.
            actionCenter.DeactivateAction(contract.Id);
            actionCenter.ActivateAction(contract.Id);

            return base.Process(contract, viewAction, statusProvider, actionCenter);
        }

        /// <summary>
        /// A push response carries no data, so nothing is copied onto the action.
        /// </summary>
        protected override void SetActionData(UserActionContract contract, OtpAction action)
        {
        }
    }
}
