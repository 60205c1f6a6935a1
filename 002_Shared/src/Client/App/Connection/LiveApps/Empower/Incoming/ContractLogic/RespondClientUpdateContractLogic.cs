using System;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Confirms a pending client update that is found by the id sent from the companion app.
    /// </summary>
    public class RespondClientUpdateContractLogic : EmpowerContractLogic<RespondGenericContract>
    {
        public RespondClientUpdateContractLogic(RespondGenericContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(RespondGenericContract contract, IViewAction viewAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            NewClientUpdateAction clientUpdateAction = actionCenter.GetUserActionFromId(contract.Id) as NewClientUpdateAction;
            // An unknown id, or an id that belongs to another kind of action, throws instead of
            // returning an error code.
            if (clientUpdateAction == null)
            {
                throw new Exception("Could not find clientUpdateAction with id '" + contract.Id + "'");
            }

            // Marked as processing before the submit so the action is already flagged busy while
            // the update runs.
            clientUpdateAction.Processing = true;
            clientUpdateAction.Submit();

            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
