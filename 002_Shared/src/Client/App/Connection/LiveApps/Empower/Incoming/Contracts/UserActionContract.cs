namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// Names a pending user action by its id.
    /// </summary>
    public class UserActionContract
    {
        public string Id;
    }
}
