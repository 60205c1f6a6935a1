using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Answers a FIDO2 prompt; the request carries only the action id.
    /// </summary>
    public class RespondMfaFido2ContractLogic : EmpowerDefaultUserActionContractLogic
    {
        public RespondMfaFido2ContractLogic(RespondGenericContract contract) : base(contract)
        {
        }
    }
}
