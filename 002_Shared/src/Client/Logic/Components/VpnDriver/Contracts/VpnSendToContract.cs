using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;

namespace Shared.Client.Logic.Components.VpnDriver.Contracts
{
    /// <summary>
    /// Raw send-to payload; site-id may be omitted.
    /// </summary>
    [DataContract]
    public class VpnSendToContract
    {
        [DataMember(Name = "id")]
        public string id;
        [DataMember(Name = "message")]
        public JObject message;
        [DataMember(Name = "site-id", IsRequired = false)]
        public string siteId;
    }
}
