using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Answers an external renewal prompt using the default handling.
    /// </summary>
    public class RespondRenewExternalContractLogic : EmpowerDefaultUserActionContractLogic
    {
        public RespondRenewExternalContractLogic(RespondGenericContract contract) : base(contract)
        {
        }
    }
}
