using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming
{
    /// <summary>
    /// One incoming UI request, run by EmpowerIncomingContractLogic.ContractResponse.
    /// </summary>
    public abstract class EmpowerContractLogic
    {
        internal abstract EmpowerJsonRpcResult Run(IViewAction viewAction, StatusProvider statusProvider, IActionCenterSession actionCenter);
    }

    /// <summary>
    /// Holds the request's contract and hands it to Process together with the current view action,
    /// the status provider and the action center of the current session (null without a session).
    /// </summary>
    public abstract class EmpowerContractLogic<TContract> : EmpowerContractLogic
    {
        private readonly TContract _contract;

        protected EmpowerContractLogic(TContract contract)
        {
            _contract = contract;
        }

        internal override EmpowerJsonRpcResult Run(IViewAction viewAction, StatusProvider statusProvider, IActionCenterSession actionCenter) =>
            Process(_contract, viewAction, statusProvider, actionCenter);

        protected abstract EmpowerJsonRpcResult Process(TContract contract, IViewAction viewAction, StatusProvider statusProvider, IActionCenterSession actionCenter);
    }
}
