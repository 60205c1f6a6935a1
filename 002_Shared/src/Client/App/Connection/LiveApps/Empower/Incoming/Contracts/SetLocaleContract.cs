namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// The UI locale, such as "en-US".
    /// </summary>
    public class SetLocaleContract
    {
        public string Locale;
    }
}
