using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Turns PIN caching on or off and replies with a plain true.
    /// </summary>
    public class SetPinCachingContractLogic : EmpowerContractLogic<SetPinCachingContract>
    {
        public SetPinCachingContractLogic(SetPinCachingContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(SetPinCachingContract contract, IViewAction viewAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            statusProvider.SetPinCaching(contract.PinCaching);

            return EmpowerJsonRpcResult.CreateResult(true);
        }
    }
}
