using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

[DataContract]
public class ClaimsTokenContract
{
    [DataMember(Name = "tokenId")]
    public string TokenId { get; set; }

    [DataMember(Name = "distinguishedName")]
    public string DistinguishedName { get; set; }

    [DataMember(Name = "expires")]
    public string Expires { get; set; }

    /// <summary>
    /// Values stay untyped objects; ToString prints only the dictionary type name, not its entries.
    /// </summary>
    [DataMember(Name = "plainClaims")]
    public Dictionary<string, object> PlainClaims { get; set; }

    public override string ToString()
    {
        return $"TokenId: {TokenId}, DistinguishedName: {DistinguishedName}, Expires: {Expires}, PlainClaims: {PlainClaims}";
    }
}
