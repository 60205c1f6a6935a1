using System;
using System.Net;
using System.Net.Sockets;
using Shared.Debug;

namespace Windows.Shared.Ldap
{
    public static class Queries
    {
        private const int LdapPort = 389;
        private const int ConnectTimeout = 5000;

        /// <summary>
        /// True when an LDAP server of the domain accepts a connection: the domain name resolves to
        /// its domain controllers, and one that answers on the LDAP port is enough.
        /// </summary>
        public static bool IsConnected(string domain)
        {
            if (string.IsNullOrEmpty(domain))
            {
                Log.Debug("No domain to check LDAP connection for");
                return false;
            }

            IPAddress[] addresses;
            try
            {
                addresses = Dns.GetHostAddresses(domain);
            }
            catch (Exception e)
            {
                Log.Info($"Domain '{domain}' could not be resolved: '{e.Message}'");
                return false;
            }

            foreach (var address in addresses)
            {
                try
                {
                    using var client = new TcpClient(address.AddressFamily);
                    if (client.ConnectAsync(address, LdapPort).Wait(ConnectTimeout))
                    {
                        Log.Debug($"LDAP server '{address}' of domain '{domain}' is reachable");
                        return true;
                    }
                }
                catch (Exception e)
                {
                    Log.Debug($"LDAP server '{address}' of domain '{domain}' refused: '{e.Message}'");
                }
            }

            Log.Info($"No LDAP server of domain '{domain}' is reachable");
            return false;
        }
    }
}
