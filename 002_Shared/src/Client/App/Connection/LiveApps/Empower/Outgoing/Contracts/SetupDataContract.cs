using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// Wraps a setup as view data; null is still written as "setup".
    /// </summary>
    [DataContract]
    public class SetupDataContract
    {
        [DataMember(Name = "setup", EmitDefaultValue = true)]
        public SetupContract Setup;
    }
}
