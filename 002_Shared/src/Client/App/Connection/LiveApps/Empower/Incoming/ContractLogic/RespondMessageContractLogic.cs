using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Dismisses a message prompt using the default handling.
    /// </summary>
    public class RespondMessageContractLogic : EmpowerDefaultUserActionContractLogic
    {
        public RespondMessageContractLogic(RespondGenericContract contract) : base(contract)
        {
        }
    }
}
