using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// A single action inside an entitlement. Hosts, ports and types are sent as string lists, so
    /// ports are not sent as numbers.
    /// </summary>
    [DataContract]
    public class EntitlementActionDataContract
    {
        [DataMember(Name ="action")]
        public string Action { get; set; }

        [DataMember(Name ="subtype")]
        public string Subtype { get; set; }
        [DataMember(Name ="hosts")]
        public List<string> Hosts { get; set; }

        [DataMember(Name ="ports")]
        public List<string> Ports { get; set; }

        [DataMember(Name ="types")]
        public List<string> Types { get; set; }
    }
}
