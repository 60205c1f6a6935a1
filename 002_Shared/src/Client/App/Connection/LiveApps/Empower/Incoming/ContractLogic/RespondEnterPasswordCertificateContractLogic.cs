using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Answers the certificate password prompt with the default user-action handling and no extra
    /// data.
    /// </summary>
    public class RespondEnterPasswordCertificateContractLogic : EmpowerDefaultUserActionContractLogic
    {
        public RespondEnterPasswordCertificateContractLogic(RespondGenericContract contract) : base(contract)
        {
        }
    }
}
