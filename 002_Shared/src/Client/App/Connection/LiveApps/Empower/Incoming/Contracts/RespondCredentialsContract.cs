namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// The password the user typed for a user action.
    /// </summary>
    public class RespondCredentialsContract : UserActionContract
    {
        public string Password;
    }
}
