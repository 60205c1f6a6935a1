using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Deletes the named connection profile; always reports success unless the removal throws.
    /// </summary>
    public class RemoveProfileContractLogic : EmpowerContractLogic<SetProfileContract>
    {
        public RemoveProfileContractLogic(SetProfileContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(SetProfileContract contract, IViewAction viewAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            statusProvider.RemoveProfile(contract.Profile);

            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
