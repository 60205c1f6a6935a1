using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Answers the certificate renewal prompt with the default handling.
    /// </summary>
    public class RespondRenewCertificateContractLogic : EmpowerDefaultUserActionContractLogic
    {
        public RespondRenewCertificateContractLogic(RespondGenericContract contract) : base(contract)
        {
        }
    }
}
