using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Fills a certificate sign-in action from the companion app's request; only the thumbprint is
    /// copied, so the contract's PIN fields are ignored here.
    /// </summary>
    public class LoginCertificateContractLogic : EmpowerLoginActionContractLogic<LoginCertificateContract, CertificateLoginAction>
    {
        public LoginCertificateContractLogic(LoginCertificateContract contract) : base(contract)
        {
        }

        /// <summary>
        /// Selects which certificate to sign in with by thumbprint; submission and validation are
        /// left to the base class.
        /// </summary>
        protected override void SetLoginActionData(CertificateLoginAction action, LoginCertificateContract contract)
        {
            action.SetCertificateThumbprint(contract.Thumbprint);
        }
    }
}
