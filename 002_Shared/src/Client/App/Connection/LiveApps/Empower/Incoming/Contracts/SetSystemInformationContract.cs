namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// What a web UI reports about the system it runs on.
    /// </summary>
    public class SetSystemInformationContract
    {
        public string Locale;
        public string Os;
        public string Version;
        public string DeviceId;
        public BrowserInformation Browser;
        public string Host;
    }
}
