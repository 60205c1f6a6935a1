using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Shared.Utility.Url
{
    public static class UrlLookup
    {
        /// <summary>
        /// The URL with its host replaced by one of its addresses (IPv4 first); null when the host does not resolve.
        /// </summary>
        public static Uri Lookup(Uri url)
        {
            if (url.HostNameType == UriHostNameType.IPv4 || url.HostNameType == UriHostNameType.IPv6)
            {
                return url;
            }
            try
            {
                var addresses = Dns.GetHostAddresses(url.DnsSafeHost);
                var address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
                return address == null ? null : new UriBuilder(url) { Host = address.ToString() }.Uri;
            }
            catch (SocketException)
            {
                return null;
            }
        }
    }
}
