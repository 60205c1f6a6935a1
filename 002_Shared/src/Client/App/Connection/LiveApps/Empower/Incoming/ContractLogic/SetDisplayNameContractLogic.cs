using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Sets the display name, turning a rejected name into an error reply with code -10.
    /// </summary>
    public class SetDisplayNameContractLogic : EmpowerContractLogic<SetDisplayNameContract>
    {
        public SetDisplayNameContractLogic(SetDisplayNameContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(SetDisplayNameContract contract, IViewAction viewAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            try
            {
                statusProvider.SetupLogic.SetDisplayName(contract.Name);
                return EmpowerJsonRpcReturnCodes.GeneralSuccess;
            }
            catch (ErrorMessageException ex)
            {
                // Only ErrorMessageException is caught here, and its message is passed on to the
                // companion app; any other exception propagates.
                return EmpowerJsonRpcResult.CreateError(EmpowerJsonRpcReturnCodes.CustomMessageErrorCode, ex.Message);
            }
        }
    }
}
