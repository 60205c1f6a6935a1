using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// Value type, but the lists are references, so copies share and can mutate the same lists.
    /// </summary>
    public struct DnsSettings
    {
        public List<string> DnsServers { get; }
        public List<string> DnsSearchDomains { get; }
        public bool BlockLocalDnsRequests { get; }

        public DnsSettings(List<string> servers, List<string> searchDomains, bool blockLocalDnsRequests)
        {
            DnsServers = servers;
            DnsSearchDomains = searchDomains;
            BlockLocalDnsRequests = blockLocalDnsRequests;
        }
    }
}
