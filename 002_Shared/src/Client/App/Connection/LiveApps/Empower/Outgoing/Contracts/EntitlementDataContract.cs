using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// One entitlement as the UI receives it, keyed by name and the site it belongs to.
    /// </summary>
    [DataContract]
    public class EntitlementDataContract
    {
        [DataMember(Name ="name")]
        public string Name { get; set; }

        [DataMember(Name = "site")]
        public string  Site { get; set; }


        [DataMember(Name = "actions")]
        public List<EntitlementActionDataContract> Actions { get; set; }


        [DataMember(Name = "conditions")]
        public List<string> Conditions { get; set; }
    }
}
