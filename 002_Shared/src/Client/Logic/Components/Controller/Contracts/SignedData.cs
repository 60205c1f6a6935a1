using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Signature and certificate are kept as the strings received and never checked here.
/// </summary>
[DataContract]
public class SignedData
{
    [DataMember(Name = "data")]
    public string Data { get; set; }

    [DataMember(Name = "signature")]
    public string Signature { get; set; }

    [DataMember(Name = "certificate")]
    public string Certificate { get; set; }
}
