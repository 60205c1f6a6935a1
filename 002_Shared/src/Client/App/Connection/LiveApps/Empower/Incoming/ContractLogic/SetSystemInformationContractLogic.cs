using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Handles the front end's request to record system details; every call reports success.
    /// </summary>
    public class SetSystemInformationContractLogic : EmpowerContractLogic<SetSystemInformationContract>
    {
        public SetSystemInformationContractLogic(SetSystemInformationContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(SetSystemInformationContract contract, IViewAction viewAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            // Every field is handed over as received; no value is checked here, so nulls reach the
            // status provider unchanged.
            statusProvider.SetSystemInformation(contract.Locale, contract.Os, contract.Version, contract.DeviceId, contract.Browser, contract.Host);
            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
