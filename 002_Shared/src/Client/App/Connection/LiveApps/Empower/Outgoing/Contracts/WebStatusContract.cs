using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// Sign-in and DNS state of a session, as a web client's host needs it.
    /// </summary>
    [DataContract]
    public class WebStatusContract
    {
        [DataMember(Name = "loggedIn")]
        public bool LoggedIn;

        [DataMember(Name = "distinguishedName")]
        public string DistinguishedName;

        [DataMember(Name = "dnsServers")]
        public List<string> DnsServers;

        [DataMember(Name = "dnsSearchDomains")]
        public List<string> DnsSearchDomains;

        [DataMember(Name = "blockLocalDnsRequests")]
        public bool BlockLocalDnsRequests;
    }
}
