using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps.Store
{
    /// <summary>
    /// Reads one app from the store on every call, so an interaction sees the app's latest state.
    /// </summary>
    public class ClientAppStoreFetcher
    {
        private readonly string _id;
        private readonly ClientAppStore _store;

        public ClientAppStoreFetcher(string id, ClientAppStore store)
        {
            _id = id;
            _store = store;
        }

        public ClientApp GetClientApp()
        {
            var storedApp = _store.FindStoredApp(_id);
            if (storedApp == null)
            {
                throw new MissingIdException($"Client app '{_id}' is no longer stored");
            }

            return storedApp.ClientApp;
        }
    }
}
