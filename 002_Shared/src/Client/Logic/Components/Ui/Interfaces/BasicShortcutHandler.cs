using System;
using System.Diagnostics;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    public class BasicShortcutHandler : IShortcutHandler
    {
        public event WeblinkActivatedDelegate WeblinkActivated;

        public bool HandleUrl(string url)
        {
            try
            {
                var process = Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true,
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                });
                // No process object counts as failure.
                if (process is null)
                    return false;

                // This will block the whole pipeline for *any* other url, just trying to handle this.
                // We assume that .ExitCode will be 0 if this does not block for a longer time.
                process.WaitForExit(300);
                // Only a process that exits within the 300 ms wait with a non-zero code fails. One
                // still running counts as success.
                if (process.HasExited && process.ExitCode != 0)
                    return false;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
