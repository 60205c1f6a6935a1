using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

[DataContract]
public class RingfenceRuleContract
{
    [DataMember(Name = "name")]
    public string Name { get; set; }

    /// <summary>
    /// A public field, not a property, but still serialized through its [DataMember].
    /// </summary>
    [DataMember(Name = "actions")]
    public List<RingfenceActionContract> Actions;
}
