using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// DNS suffix the trusted network check uses.
/// </summary>
[DataContract]
public class TrustedNetworkCheck
{
    [DataMember(Name = "dnsSuffix")]
    public string DnsSuffix { get; set; }
}
