namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// A one-time code or FIDO2 PIN for the second factor during sign-in.
    /// </summary>
    public class LoginMfaCodeContract
    {
        public string Pin;
    }
}
