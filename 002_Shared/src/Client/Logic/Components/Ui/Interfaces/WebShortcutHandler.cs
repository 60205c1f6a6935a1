using System;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Accepts every url without acting on it.
    /// </summary>
    public class DummyShortcutHandler : IShortcutHandler
    {
        public event WeblinkActivatedDelegate WeblinkActivated;

        public bool HandleUrl(string url)
        {
            return true;
        }
    }

    public class WebShortcutHandler : IShortcutHandler
    {
        public event WeblinkActivatedDelegate WeblinkActivated;

        public bool HandleUrl(string url)
        {
            // Only https and mailto links raise the event, and the prefix match is case-sensitive.
            // Anything else returns false.
            if (url.StartsWith("https://") || url.StartsWith("mailto:"))
            {
                WeblinkActivated?.Invoke(url);
                return true;
            }

            return false;
        }
    }
}
