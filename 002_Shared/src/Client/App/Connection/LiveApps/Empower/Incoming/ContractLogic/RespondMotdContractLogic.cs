using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Acknowledges the message of the day with the default handling.
    /// </summary>
    public class RespondMotdContractLogic : EmpowerDefaultUserActionContractLogic
    {
        public RespondMotdContractLogic(RespondGenericContract contract) : base(contract)
        {
        }
    }
}
