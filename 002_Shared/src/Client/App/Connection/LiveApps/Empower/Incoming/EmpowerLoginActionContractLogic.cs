using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming
{
    /// <summary>
    /// Fills the login form on screen (the current view action) and submits it. Without a view
    /// action of the expected type the request is refused and nothing is submitted.
    /// </summary>
    public abstract class EmpowerLoginActionContractLogic<TContract, TAction> : EmpowerContractLogic<TContract>
        where TAction : class, ILoginAction
    {
        protected EmpowerLoginActionContractLogic(TContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(TContract contract, IViewAction viewAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            if (viewAction is not TAction action)
            {
                return EmpowerJsonRpcReturnCodes.GeneralError;
            }

            SetLoginActionData(action, contract);
            action.RemoveErrorMessages();
            action.SubmitWithLinks(false);

            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }

        protected abstract void SetLoginActionData(TAction action, TContract contract);
    }
}
