using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

[DataContract]
public class JwtHeaderContract
{
    [DataMember(Name = "alg")]
    public string Algorithm { get; set; }

    [DataMember(Name = "typ")]
    public string Type { get; set; }

    /// <summary>
    /// Zip is typed as Zip, not a string.
    /// </summary>
    [DataMember(Name = "zip")]
    public Zip Zip { get; set; }
}
