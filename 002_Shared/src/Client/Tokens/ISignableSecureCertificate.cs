using System.Security;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Platform signing for a certificate; the PIN storage members default to doing nothing.
    /// </summary>
    public interface ISignableSecureCertificate
    {
        SmartCardProperties GetSmartCardProperties(SecureCertificate certificate);
        byte[] SignSecureCertificateData(SecureCertificate certificate, byte[] data, out bool requiresPin);
        byte[] SignSecureCertificateDataUsingPin(SecureCertificate certificate, byte[] data, SecureString pin);
        byte[] FetchSecureCertificateDer(SecureCertificate certificate);
        
        /// <summary>
        /// A null return means no stored PIN.
        /// </summary>
        SecureString FetchCertificatePin(string thumbprint) => null;
        void StoreCertificatePin(string thumbprint, SecureString pin) { }
        void RemoveCertificatePin(string thumbprint) { }
    }
}
