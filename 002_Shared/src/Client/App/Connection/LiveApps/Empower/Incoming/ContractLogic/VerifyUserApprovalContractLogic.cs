using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Records the user's approval through the setup logic when the front end reports it.
    /// </summary>
    public class VerifyUserApprovalContractLogic : EmpowerContractLogic<VerifyUserApprovalContract>
    {
        public VerifyUserApprovalContractLogic(VerifyUserApprovalContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(VerifyUserApprovalContract contract, IViewAction viewAction, StatusProvider statusProvider,
            IActionCenterSession actionCenter)
        {
            // Blocks the request thread until the approval completes, so the success code is sent
            // only afterwards.
            statusProvider.SetupLogic.AcceptUserApproval().GetResult();
            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
