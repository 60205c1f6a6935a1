using System.Collections.Generic;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.App
{
    /// <summary>
    /// Holds the profiles and the current selection for the front end.
    /// </summary>
    public interface IProfileHandler
    {
        Profile SelectedProfile { get; set; }

        /// <summary>
        /// Exposes metadata contracts rather than the Profile objects.
        /// </summary>
        IEnumerable<ProfileMetaDataContract> Profiles { get; }

        void SetProfiles(IEnumerable<Profile> profiles);

        void UpdateIdentityProvider(IdentityProvider provider);

        void ClearProfile();
    }
}
