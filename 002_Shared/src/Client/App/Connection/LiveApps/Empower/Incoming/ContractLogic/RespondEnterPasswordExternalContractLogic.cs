using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Answers the external password prompt using the default user-action handling.
    /// </summary>
    public class RespondEnterPasswordExternalContractLogic : EmpowerDefaultUserActionContractLogic
    {
        public RespondEnterPasswordExternalContractLogic(RespondGenericContract contract) : base(contract)
        {
        }
    }
}
