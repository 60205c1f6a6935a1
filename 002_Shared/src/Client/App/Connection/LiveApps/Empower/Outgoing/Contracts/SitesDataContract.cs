using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// A site entry for the UI; entitlementCount is a plain integer sent with the site.
    /// </summary>
    [DataContract]
    public class SitesDataContract
    {
        [DataMember(Name = "name")]
        public string Name;
        
        [DataMember(Name = "shortName")]
        public string ShortName;
        
        [DataMember(Name = "description")]
        public string Description;
        
        [DataMember(Name = "gateway")]
        public string Gateway;

        [DataMember(Name = "connected")]
        public bool Connected;

        [DataMember(Name = "entitlementCount")]
        public int EntitlementCount;
    }
}
