using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// Used for both web links and sign-in links; a null Url leaves the key out.
    /// </summary>
    [DataContract]
    public class WeblinkContract
    {
        [DataMember(Name = "url", EmitDefaultValue = false)]
        public string Url;
    }
}
