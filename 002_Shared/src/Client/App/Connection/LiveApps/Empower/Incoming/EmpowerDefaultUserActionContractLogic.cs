using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming
{
    /// <summary>
    /// Answers a user action that needs no data from the UI: it is only submitted.
    /// </summary>
    public class EmpowerDefaultUserActionContractLogic : EmpowerUserActionContractLogic<RespondGenericContract, IUserAction>
    {
        public EmpowerDefaultUserActionContractLogic(RespondGenericContract contract) : base(contract)
        {
        }

        protected override void SetActionData(RespondGenericContract contract, IUserAction action)
        {
        }

        /// <summary>
        /// Finds the pending user action with the id; without one the result is a general error.
        /// </summary>
        public static bool ValidateUserActionBase(string id, StatusProvider statusProvider, out IUserAction action, out EmpowerJsonRpcResult result)
        {
            action = statusProvider.GetUserActionFromId(id);
            if (action == null)
            {
                Log.Warn($"No pending user action with id '{id}'");
                result = EmpowerJsonRpcReturnCodes.GeneralError;
                return false;
            }

            result = EmpowerJsonRpcReturnCodes.GeneralSuccess;
            return true;
        }
    }
}
