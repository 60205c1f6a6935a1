namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// The reason the user typed for a user action.
    /// </summary>
    public class RespondReasonContract : UserActionContract
    {
        public string Reason;
    }
}
