using System.Collections.Generic;

namespace Shared.Client.Logic.Components.ClientApps.Interfaces
{
    /// <summary>
    /// Lets callers poll for changes to the set of app source providers instead of subscribing to
    /// an event.
    /// </summary>
    public interface IClientAppSourcesProvider
    {
        /// <summary>
        /// Returns true when the set has changed; `sources` carries the current set and is
        /// meaningful only when true is returned.
        /// </summary>
        bool AppSourceProvidersChanged(out IEnumerable<IClientAppSourceProvider> sources);
    }
}
