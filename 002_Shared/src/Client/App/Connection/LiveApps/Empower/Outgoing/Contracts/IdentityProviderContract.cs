using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// Provider choices offered at login: the full list, the default and the current selection.
    /// </summary>
    [DataContract]
    public class IdentityProviderContract
    {
        [DataMember(Name = "providers")]
        public string[] Providers; 
        
        [DataMember(Name = "defaultProvider")]
        public string DefaultProvider;
        
        [DataMember(Name = "selectedProvider")]
        public string SelectedProvider;
    }
}
