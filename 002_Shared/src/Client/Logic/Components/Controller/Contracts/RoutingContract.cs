using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Routes and ExcludedRoutes are kept as the strings received and never parsed here.
/// </summary>
[DataContract]
public class RoutingContract
{
    [DataMember(Name = "routes")]
    public List<string> Routes { get; set; }

    [DataMember(Name = "entitlementBasedRouting")]
    public bool EntitlementBasedRouting { get; set; }

    [DataMember(Name = "excludedRoutes")]
    public List<string> ExcludedRoutes { get; set; }
}
