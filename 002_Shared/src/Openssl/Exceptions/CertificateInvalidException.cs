using System.IO;

namespace Shared.Openssl.Exceptions
{
    /// <summary>
    /// Derives from IOException so callers can handle all connection failures together.
    /// </summary>
    public class CertificateInvalidException : IOException
    {
        public CertificateInvalidException(string message) : base(message)
        {
        }
    }
}
