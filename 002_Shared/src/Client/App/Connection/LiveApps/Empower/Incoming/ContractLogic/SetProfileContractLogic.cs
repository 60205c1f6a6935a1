using System;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Switches the active connection profile to the one named in the request.
    /// </summary>
    public class SetProfileContractLogic : EmpowerContractLogic<SetProfileContract>
    {
        public SetProfileContractLogic(SetProfileContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(SetProfileContract contract, IViewAction viewAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            try
            {
                statusProvider.SwitchProfile(contract.Profile);

                return EmpowerJsonRpcReturnCodes.GeneralSuccess;
            }
            catch (InvalidOperationException ex)
            {
                return EmpowerJsonRpcResult.CreateErrorWithCustomMessage(ex.Message);
            }
        }
    }
}
