using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Turns automatic single sign-on on or off and answers with true instead of the general
    /// success code.
    /// </summary>
    public class SetAutoSamlContractLogic : EmpowerContractLogic<SetAutoSamlContract>
    {
        public SetAutoSamlContractLogic(SetAutoSamlContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(SetAutoSamlContract contract, IViewAction viewAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            statusProvider.SetAutoSaml(contract.AutoSaml);

            return EmpowerJsonRpcResult.CreateResult(true);
        }
    }
}
