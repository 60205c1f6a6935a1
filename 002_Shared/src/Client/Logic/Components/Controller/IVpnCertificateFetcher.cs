using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// The narrow part of the controller API that the certificate provider needs for VPN
    /// certificates.
    /// </summary>
    public interface IVpnCertificateFetcher
    {
        /// <summary>
        /// Takes the RSA public key as a string and returns the signed certificate.
        /// </summary>
        string SignVpnCertificate(ClaimsToken token, string rsaPublicKey);
    }
}
