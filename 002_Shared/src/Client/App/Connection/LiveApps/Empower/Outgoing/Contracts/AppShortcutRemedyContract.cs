using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// A single remedy entry in a shortcut's remedy list, as the UI receives it.
    /// </summary>
    [DataContract]
    public class AppShortcutRemedyContract
    {
        [DataMember(Name = "name")] public string Name;

        [DataMember(Name = "type")] public string Type;

        [DataMember(Name = "active")] public bool Active;

        [DataMember(Name = "groupId")] public string GroupId;
    }
}
