namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// Starts the external sign-in, optionally as another user.
    /// </summary>
    public class LoginSamlContract
    {
        public bool SwitchUser;
    }
}
