namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// The code or FIDO2 PIN the user typed for a second-factor user action.
    /// </summary>
    public class RespondMfaContract : UserActionContract
    {
        public string Pin;
    }
}
