using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps.Store
{
    /// <summary>
    /// The stored client apps, keyed by the source (site) they come from.
    /// </summary>
    public class ClientAppStore
    {
        public ConcurrentDictionary<string, IEnumerable<StoredClientApp>> Apps { get; } =
            new ConcurrentDictionary<string, IEnumerable<StoredClientApp>>();

        public bool StoredAppExists(string id) => FindStoredApp(id) != null;

        public StoredClientApp FindStoredApp(string id) =>
            Apps.Values.SelectMany(apps => apps).FirstOrDefault(app => app.ClientApp.Id == id);
    }
}
