namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// Whether a certificate PIN is cached.
    /// </summary>
    public class SetPinCachingContract
    {
        public bool PinCaching;
    }
}
