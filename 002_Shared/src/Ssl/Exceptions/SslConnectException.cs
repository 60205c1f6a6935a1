namespace Shared.Ssl.Exceptions
{
    /// <summary>
    /// Generic connection or I/O failure on the TLS link.
    /// </summary>
    public class SslConnectException : System.IO.IOException
    {
        public SslConnectException(string message) : base(message)
        {
        }
    }
}
