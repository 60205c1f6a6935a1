using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// One entitlement, holding the actions and app shortcuts granted to the user.
/// </summary>
[DataContract]
public class EntitlementContract
{
    [DataMember(Name = "name")]
    public string Name { get; set; }

    [DataMember(Name = "conditions")]
    public List<string> Conditions { get; set; }

    [DataMember(Name = "actions")]
    public List<ActionContract> Actions { get; set; }

    /// <summary>
    /// The reply may hold a single shortcut, a list of them, or both.
    /// </summary>
    [DataMember(Name = "appShortcut")]
    public AppShortcutContract AppShortcut { get; set; }

    [DataMember(Name = "appShortcuts")]
    public List<AppShortcutContract> AppShortcuts { get; set; }

    [DataMember(Name = "policyNames")]
    public List<string> PolicyNames { get; set; }
}

/// <summary>
/// This class and the two below lack [DataContract], so their [DataMember] names apply only with
/// serializers that read the attribute anyway, such as Newtonsoft.Json.
/// </summary>
public class AllocatedIpContract
{
    [DataMember(Name = "v4")]
    public string V4 { get; set; }

    [DataMember(Name = "v6")]
    public string V6 { get; set; }
}

public class ActionContract
{
    [DataMember(Name = "type")]
    public string Type { get; set; }

    [DataMember(Name = "action")]
    public string Action { get; set; }

    [DataMember(Name = "subtype")]
    public string Subtype { get; set; }

    [DataMember(Name = "hosts")]
    public List<string> Hosts { get; set; }

    [DataMember(Name = "ports")]
    public List<string> Ports { get; set; }

    [DataMember(Name = "types")]
    public List<string> Types { get; set; }
}

public class AppShortcutContract
{
    [DataMember(Name = "name")]
    public string Name { get; set; }

    [DataMember(Name = "description")]
    public string Description { get; set; }

    [DataMember(Name = "url")]
    public string Url { get; set; }

    /// <summary>
    /// Colour held as a plain integer.
    /// </summary>
    [DataMember(Name = "colorCode")]
    public int ColorCode { get; set; }
}
