using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// Stored settings passed through unchanged as an opaque string.
    /// </summary>
    [DataContract]
    public class StoredSettingsContract
    {
        [DataMember(Name = "secureStorage")]
        public string SecureStorage;
    }
}
