using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// View data for the logged-in views.
    /// </summary>
    [DataContract]
    public class ConnectedDataContract
    {
        [DataMember(Name = "sites")]
        public List<SitesDataContract> Sites;

        [DataMember(Name = "userActions")]
        public List<UserActionDataContract> UserActions;

        [DataMember(Name = "appShortcuts")]
        public List<AppShortcutContract> AppShortcuts;

        [DataMember(Name = "entitlements")]
        public List<EntitlementDataContract> Entitlements;

        /// <summary>
        /// EmitDefaultValue true means "setup" is still written as null when no setup is attached.
        /// </summary>
        [DataMember(Name = "setup", EmitDefaultValue = true)] 
        public SetupContract Setup;
    }
}
