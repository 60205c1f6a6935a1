namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// Whether single sign-on starts without a click.
    /// </summary>
    public class SetAutoSamlContract
    {
        public bool AutoSaml;
    }
}
