namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// User name and password for the credentials sign-in.
    /// </summary>
    public class LoginCredentialsContract
    {
        public string Username;
        public string Password;
        public bool RememberMe;
        public bool UseStoredCredentials;
    }
}
