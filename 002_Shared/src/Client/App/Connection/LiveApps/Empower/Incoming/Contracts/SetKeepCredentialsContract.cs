namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// Whether credentials are kept for the profile.
    /// </summary>
    public class SetKeepCredentialsContract
    {
        public bool KeepCredentials;
    }
}
