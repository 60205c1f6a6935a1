namespace Shared.Openssl.Exceptions
{
    /// <summary>
    /// Subclass so catch blocks for CertificateInvalidException also handle hostname mismatches.
    /// </summary>
    public class CertificateHostnameNotMatchedException : CertificateInvalidException
    {
        public CertificateHostnameNotMatchedException() : base("Hostname doesn't match the server's certificate.")
        {
        }
    }
}
