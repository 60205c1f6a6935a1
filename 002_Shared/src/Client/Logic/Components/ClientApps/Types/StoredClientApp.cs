namespace Shared.Client.Logic.Components.ClientApps.Types
{
    /// <summary>
    /// A client app as stored for the UI, with whether its site is connected.
    /// </summary>
    public class StoredClientApp
    {
        public ClientApp ClientApp { get; }
        public bool Connected { get; }

        public StoredClientApp(ClientApp clientApp, bool connected)
        {
            ClientApp = clientApp;
            Connected = connected;
        }
    }
}
