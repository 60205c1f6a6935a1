using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// Answer of validateUrl when a stored profile already uses the URL.
    /// </summary>
    [DataContract]
    public class ExistingProfileResultContract
    {
        [DataMember(Name = "name")] public string Name;
    }
}
