using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    /// <summary>
    /// The apps of one site, keyed by app id, as the gateway's "app-update" sends them.
    /// </summary>
    public class AppsContract
    {
        public Dictionary<string, AppContract> Apps { get; set; } = new Dictionary<string, AppContract>();
    }

    [DataContract]
    public class AppContract
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "entitlementName")]
        public string EntitlementName { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "url")]
        public string Url { get; set; }

        [DataMember(Name = "colorCode")]
        public int ColorCode { get; set; }

        /// <summary>
        /// "Available", "Remedy" or "Blocked".
        /// </summary>
        [DataMember(Name = "status")]
        public ClientAppStatus Status { get; set; }

        [DataMember(Name = "blockedDescription")]
        public string[] BlockedDescription { get; set; }

        [DataMember(Name = "remedies")]
        public List<AppRemedyContract> Remedies { get; set; }
    }

    /// <summary>
    /// A remedy that unblocks an app; remedies sharing a GroupId are alternatives.
    /// </summary>
    [DataContract]
    public class AppRemedyContract : RemedyContract
    {
        [DataMember(Name = "active")]
        public bool Active { get; set; }

        [DataMember(Name = "groupId")]
        public string GroupId { get; set; }
    }
}
