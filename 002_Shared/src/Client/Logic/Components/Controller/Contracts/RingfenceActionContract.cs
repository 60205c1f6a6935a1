using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// One firewall rule action; each value is a string kept as received.
/// </summary>
[DataContract]
public class RingfenceActionContract
{
    [DataMember(Name = "action")]
    public string Action { get; set; }

    [DataMember(Name = "protocol")]
    public string Protocol { get; set; }
        
    [DataMember(Name = "direction")]
    public string Direction { get; set; }

    [DataMember(Name = "hosts")]
    public List<string> Hosts { get; set; }

    [DataMember(Name = "ports")]
    public List<string> Ports { get; set; }

    [DataMember(Name = "types")]
    public List<string> Types { get; set; }
}
