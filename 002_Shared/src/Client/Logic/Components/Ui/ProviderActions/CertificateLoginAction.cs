using System.Collections.Generic;
using System.Security;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Certificate login; changing the certificate marks the cached PIN for clearing.
    /// </summary>
    public class CertificateLoginAction : AuthenticationLoginAction
    {
        public List<SecureCertificate> Certificates { get; set; }

        public SecureCertificate SelectedCertificate { get; set; }

        public bool UsePinCaching { get; set; }

        public SecureString Pin { get; set; }

        public bool ShowPinUi { get; set; }

        public bool CancelPinUi { get; set; }

        public bool CleanPin { get; set; }
        
        public bool Refresh { get; set; }

        /// <summary>
        /// If the thumbprint is not in the list, the selection becomes null; any change of
        /// identity, including to null, sets CleanPin.
        /// </summary>
        public void SetCertificateThumbprint(string certificateThumbprint)
        {
            var id = SelectedCertificate?.Id;
            SelectedCertificate = Certificates?.Find(cert => cert.Id == certificateThumbprint);
            if (id != SelectedCertificate?.Id)
            {
                CleanPin = true;
            }
        }

        public void SetCancelPin()
        {
            Pin = null;
            CancelPinUi = true;
        }

        /// <summary>
        /// Picks the certificate by the configured preferred name instead of by id; it is submitted
        /// even when nothing matched.
        /// </summary>
        public override void ServiceResponse(IConfiguratorManager configurationManager)
        {
            SelectedCertificate = Certificates?.Find(cert => cert.Name == configurationManager.PreferredAuthenticationCertificateName);
            Submit();
        }
    }
}
