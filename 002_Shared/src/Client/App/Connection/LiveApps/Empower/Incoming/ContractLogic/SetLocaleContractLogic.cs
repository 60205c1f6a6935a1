using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Changes the UI language; the locale is passed through as it arrives.
    /// </summary>
    public class SetLocaleContractLogic : EmpowerContractLogic<SetLocaleContract>
    {
        public SetLocaleContractLogic(SetLocaleContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(SetLocaleContract contract, IViewAction viewAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            statusProvider.SetLocale(contract.Locale);
            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
