using System;
using System.Diagnostics;

using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Hands every url to the shell and reports success whenever starting it does not throw.
    /// WeblinkActivated is never raised.
    /// </summary>
    public class AlwaysAcceptShortcutHandler : IShortcutHandler
    {
        public event WeblinkActivatedDelegate WeblinkActivated;
        public bool HandleUrl(string url)
        {
            try
            {
                // Shell execution lets the OS choose the handler for the url, starting in the
                // user's profile folder.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true,
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                });
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn($"Shortcut '{url}' failed with error: {ex.Message}");
                return false;
            }
        }
    }
}
