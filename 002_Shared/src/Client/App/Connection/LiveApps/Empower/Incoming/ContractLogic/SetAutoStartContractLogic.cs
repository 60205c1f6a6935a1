using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Turns autostart on or off; the reply is a plain true rather than a success code.
    /// </summary>
    public class SetAutoStartContractLogic : EmpowerContractLogic<SetAutoStartContract>
    {
        public SetAutoStartContractLogic(SetAutoStartContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(SetAutoStartContract contract, IViewAction viewAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            statusProvider.SetAutoStart(contract.AutoStart);

            return EmpowerJsonRpcResult.CreateResult(true);
        }
    }
}
