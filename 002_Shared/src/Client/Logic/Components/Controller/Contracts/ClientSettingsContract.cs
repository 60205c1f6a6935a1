using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Every setting arrives as a string, so callers must read the value text themselves.
/// </summary>
[DataContract]
public class ClientSettingsContract
{
    [DataMember(Name = "entitlementsList")]
    public string EntitlementsList { get; set; }

    [DataMember(Name = "attentionLevel")]
    public string AttentionLevel { get; set; }

    [DataMember(Name = "autoStart")]
    public string AutoStart { get; set; }

    [DataMember(Name = "addRemoveProfiles")]
    public string AddRemoveProfiles { get; set; }

    [DataMember(Name = "samlAutoSignIn")]
    public string SamlAutoSignIn { get; set; }

    [DataMember(Name = "keepMeSignedIn")]
    public string KeepMeSignedIn { get; set; }

    [DataMember(Name = "quit")]
    public string Quit { get; set; }

    [DataMember(Name = "signOut")]
    public string SignOut { get; set; }

    [DataMember(Name = "suspend")]
    public string Suspend { get; set; }
}
