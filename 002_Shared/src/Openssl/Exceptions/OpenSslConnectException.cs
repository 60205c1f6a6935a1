using System.IO;

namespace Shared.Openssl.Exceptions
{
    /// <summary>
    /// Generic failure for connect, read and write on the OpenSSL path.
    /// </summary>
    public class OpenSslConnectException : IOException
    {
        public OpenSslConnectException(string message) : base(message)
        {
        }
    }
}
