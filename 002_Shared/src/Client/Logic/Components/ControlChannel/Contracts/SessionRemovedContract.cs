using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    [DataContract]
    public class SessionRemovedContract
    {
        [DataMember(Name = "reason")]
        public string Reason { get; set; }
    }
}
