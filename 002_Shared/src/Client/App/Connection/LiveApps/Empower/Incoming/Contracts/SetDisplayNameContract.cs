namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// The display name of the client.
    /// </summary>
    public class SetDisplayNameContract
    {
        public string Name;
    }
}
