using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

[DataContract]
public class GatewayContract
{
    [DataMember(Name = "name")]
    public string Name { get; set; }

    [DataMember(Name = "host")]
    public string Host { get; set; }

    /// <summary>
    /// Relative weight among the site's gateways.
    /// </summary>
    [DataMember(Name = "weight")]
    public int Weight { get; set; }
}
