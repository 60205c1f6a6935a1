namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// Whether the client starts with the system.
    /// </summary>
    public class SetAutoStartContract
    {
        public bool AutoStart;
    }
}
