using System.IO;

namespace Shared.Openssl.Exceptions
{
    /// <summary>
    /// Thrown before any native connect when no address can be resolved.
    /// </summary>
    public class DnsNotResolvedException : IOException
    {
        public DnsNotResolvedException(string message) : base(message)
        {
        }
    }
}
