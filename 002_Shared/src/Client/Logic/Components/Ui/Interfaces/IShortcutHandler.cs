namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Handles shortcut URLs.
    /// </summary>
    public interface IShortcutHandler
    {
        /// <summary>
        /// Returns true when the URL was handled.
        /// </summary>
        bool HandleUrl(string url);

        event WeblinkActivatedDelegate WeblinkActivated;
    }
}
