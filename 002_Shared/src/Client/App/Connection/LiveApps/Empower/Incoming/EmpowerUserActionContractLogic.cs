using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming
{
    /// <summary>
    /// Answers a pending user action named by the contract's id: the answer is copied onto the
    /// action, its old errors are cleared and it is submitted. An unknown id, or an action of
    /// another type, is refused and nothing is submitted.
    /// </summary>
    public abstract class EmpowerUserActionContractLogic<TContract, TAction> : EmpowerContractLogic<TContract>
        where TContract : UserActionContract
        where TAction : class, IUserAction
    {
        protected EmpowerUserActionContractLogic(TContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(TContract contract, IViewAction viewAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            if (!EmpowerDefaultUserActionContractLogic.ValidateUserActionBase(contract.Id, statusProvider, out var userAction, out var result))
            {
                return result;
            }

            if (userAction is not TAction action)
            {
                Log.Warn($"User action '{contract.Id}' is a '{userAction.Type}', not a '{typeof(TAction).Name}'");
                return EmpowerJsonRpcReturnCodes.GeneralError;
            }

            SetActionData(contract, action);
            action.RemoveErrorMessages();
            action.Submit();

            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }

        protected abstract void SetActionData(TContract contract, TAction action);
    }
}
