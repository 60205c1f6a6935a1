using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// The selected profile inside a setup contract. The identity provider goes out under the key
    /// "identityProvider".
    /// </summary>
    [DataContract]
    public class ProfileOutgoingContract
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        
        [DataMember(Name = "name")] public string Name { get; set; }
        
        [DataMember(Name = "server")] public string Server { get; set; }

        [DataMember(Name = "identityProvider")]
        public string IdentityProvider;
    }
}
