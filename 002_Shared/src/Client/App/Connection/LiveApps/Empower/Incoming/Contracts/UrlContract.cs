namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// A setup URL, and whether to sign in right after the profile is made from it.
    /// </summary>
    public class UrlContract
    {
        public string Url;
        public bool AutoLogin;
    }
}
