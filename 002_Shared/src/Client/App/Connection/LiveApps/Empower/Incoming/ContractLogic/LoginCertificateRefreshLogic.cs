using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Asks the certificate sign-in action to reload its certificates instead of signing in with
    /// one.
    /// </summary>
    public class LoginCertificateRefreshLogic : EmpowerLoginActionContractLogic<LoginCertificateContract, CertificateLoginAction>
    {
        public LoginCertificateRefreshLogic(LoginCertificateContract contract) : base(contract)
        {
        }

        protected override void SetLoginActionData(CertificateLoginAction action, LoginCertificateContract contract)
        {
            // The flag must be set before the submit so the action treats the submit as a refresh.
            action.Refresh = true;
        }
    }
}
