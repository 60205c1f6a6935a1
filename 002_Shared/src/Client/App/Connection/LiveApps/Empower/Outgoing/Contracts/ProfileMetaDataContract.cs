using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// Profile summary that lists every configured profile.
    /// </summary>
    [DataContract]
    public class ProfileMetaDataContract
    {
        [DataMember(Name = "id")]
        public string Id;
        [DataMember(Name = "name")]
        public string Name;
        /// <summary>
        /// The Newtonsoft converter writes the state as its name rather than its number, when
        /// Json.NET does the serializing.
        /// </summary>
        [DataMember(Name = "state")]
        [JsonConverter(typeof(StringEnumConverter))]
        public SessionState State;
        [DataMember(Name = "server")]
        public string Server;
        [DataMember(Name = "idp")]
        public string Idp;
    }
}
