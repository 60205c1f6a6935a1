namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// The app shortcut whose start the user cancelled; the id may be null.
    /// </summary>
    public class AppCancelledContract
    {
        public string Id;
    }
}
