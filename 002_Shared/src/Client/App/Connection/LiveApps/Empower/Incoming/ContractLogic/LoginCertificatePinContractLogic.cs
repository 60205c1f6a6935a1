using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Extensions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Answers a certificate PIN prompt, either by cancelling it or by supplying the PIN, reusing
    /// the same contract as certificate sign-in.
    /// </summary>
    public class LoginCertificatePinContractLogic : EmpowerLoginActionContractLogic<LoginCertificateContract, CertificateLoginAction>
    {
        public LoginCertificatePinContractLogic(LoginCertificateContract contract) : base(contract)
        {
        }

        protected override void SetLoginActionData(CertificateLoginAction action, LoginCertificateContract contract)
        {
            // A cancel request takes precedence, and the supplied PIN is then ignored.
            if (contract.CancelPin)
            {
                action.SetCancelPin();
            }
            else
            {
                // The PIN is handed over as a SecureString rather than as plain text.
                action.Pin = contract.Pin.ToSecureString();
            }
        }
    }
}
