namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// The app shortcut the user started.
    /// </summary>
    public class AppTriggeredContract
    {
        public string Id;
    }
}
