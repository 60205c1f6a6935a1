using System.IO;
using System.Net;

namespace Shared.Utility.Url
{
    public static class DNSLookup
    {
        /// <summary>
        /// Resolves the host within the timeout. A failed lookup throws AggregateException(SocketException),
        /// one that takes longer throws IOException.
        /// </summary>
        public static void Resolve(string host, int timeoutSeconds, out IPHostEntry entry)
        {
            var lookup = Dns.GetHostEntryAsync(host);
            if (!lookup.Wait(timeoutSeconds * 1000))
            {
                throw new IOException($"Lookup of '{host}' timed out after {timeoutSeconds} s.");
            }
            entry = lookup.Result;
        }
    }
}
