namespace Shared.Client.Logic.Components.ClientApps.Interfaces
{
    /// <summary>
    /// Opens a URI, passing along the source it came from.
    /// </summary>
    public interface IAppLauncher
    {
        void Launch(string uri, string source);
    }
}
