using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// Setup state. DisplayName is left out when null, while selectedProfile is written as null
    /// when no profile is chosen.
    /// </summary>
    [DataContract]
    public class SetupContract
    {
        [DataMember(Name = "loading")]
        public bool Loading;

        [DataMember(Name = "userApproval", EmitDefaultValue = true)]
        public bool UserApproval;

        [DataMember(Name = "isCreated")]
        public bool IsCreated;
        
        [DataMember(Name = "displayName", EmitDefaultValue = false)]
        public string DisplayName;

        [DataMember(Name = "selectedProfile")]
        public ProfileOutgoingContract SelectedProfile;
    }
}
