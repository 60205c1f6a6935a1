namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// The id of a stored profile.
    /// </summary>
    public class SetProfileContract
    {
        public string Profile;
    }
}
