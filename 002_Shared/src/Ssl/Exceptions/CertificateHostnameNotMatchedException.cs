namespace Shared.Ssl.Exceptions
{
    /// <summary>
    /// Raised when the server certificate does not match the host name; it derives from
    /// CertificateInvalidException so catching invalid certificates also catches this.
    /// </summary>
    public class CertificateHostnameNotMatchedException : CertificateInvalidException
    {
        public CertificateHostnameNotMatchedException() : base("Hostname doesn't match the server's certificate.")
        {
        }
    }

    /// <summary>
    /// Covers client, CA and CRL certificate errors, after which retries with the same certificates
    /// will fail again.
    /// </summary>
    public class CertificateInvalidException: System.IO.IOException
    {
        public CertificateInvalidException(string message): base(message)
        {
        }
    }

    public class DnsNotResolvedException : System.IO.IOException
    {
        public DnsNotResolvedException(string message) : base(message)
        {
        }
    }
}
