using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Persist reports whether the proxy setting should outlast the session.
/// </summary>
[DataContract]
public class ProxyAutoConfig
{
    [DataMember(Name = "url")]
    public string Url { get; set; }

    [DataMember(Name = "persist")]
    public bool Persist { get; set; }
}
