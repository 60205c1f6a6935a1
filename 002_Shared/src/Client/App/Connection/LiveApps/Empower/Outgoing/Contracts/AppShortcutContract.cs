using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// Wire form of an app shortcut; its keys must match the ones the UI reads.
    /// </summary>
    [DataContract]
    public class AppShortcutContract
    {
        [DataMember(Name = "id")]
        public string Id;

        [DataMember(Name = "name")]
        public string Name;

        [DataMember(Name = "entitlementName")]
        public string EntitlementName { get; set; }

        [DataMember(Name = "siteName")]
        public string SiteName;

        [DataMember(Name = "siteShortName")]
        public string SiteShortName;

        [DataMember(Name = "description")]
        public string Description;

        [DataMember(Name = "blockedDescription")]
        public string[] BlockedDescription;

        [DataMember(Name = "uri")]
        public string Uri;

        /// <summary>
        /// Sent under the key "colorCode", unlike the IconColor name used on the model.
        /// </summary>
        [DataMember(Name = "colorCode")]
        public int ColorCode;

        [DataMember(Name = "isAvailable")]
        public bool IsAvailable;

        /// <summary>
        /// Sent under the key "isConnecting", unlike the IsConnected name used on the model.
        /// </summary>
        [DataMember(Name = "isConnecting")]
        public bool IsConnecting;

        [DataMember(Name = "remedies")]
        public List<AppShortcutRemedyContract> Remedies;
    }
}
