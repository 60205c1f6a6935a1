using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Turns the keeping of stored credentials on or off and replies with a plain true.
    /// </summary>
    public class SetKeepCredentialsContractLogic : EmpowerContractLogic<SetKeepCredentialsContract>
    {
        public SetKeepCredentialsContractLogic(SetKeepCredentialsContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(SetKeepCredentialsContract contract, IViewAction viewAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            statusProvider.SetKeepCredentials(contract.KeepCredentials);

            return EmpowerJsonRpcResult.CreateResult(true);
        }
    }
}
