using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    /// <summary>
    /// Alternative remedies of which the user completes one.
    /// </summary>
    [DataContract]
    public class OneOfContract
    {
        [DataMember(Name = "groupId")]
        public string GroupId { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "actions")]
        public List<RemedyContract> Actions { get; set; } = new List<RemedyContract>();
    }
}
