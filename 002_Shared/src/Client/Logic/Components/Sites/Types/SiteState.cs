namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// Connection state of a site; Up is listed after Connected.
    /// </summary>
    public enum SiteState
    {
        Disconnected,
        Connected,
        Up
    };
}
