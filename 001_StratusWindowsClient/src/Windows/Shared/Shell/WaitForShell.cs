using System;
using System.Runtime.InteropServices;
using System.Threading;
using Shared.Debug;

namespace Windows.Shared.Shell
{
    public static class WaitForShell
    {
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Polls for the taskbar window every 100 ms. With the default of 60000, that is about 601
        /// attempts, because the bound is inclusive. Returns false if the window never appears, and
        /// the thread blocks the whole time.
        /// </summary>
        public static bool WaitForTrayLoaded(int maxTimeout = 60_000)
        {
            int timeElapsed = 0;
            IntPtr windowTray = IntPtr.Zero;
            while (windowTray == IntPtr.Zero && (timeElapsed <= maxTimeout))
            {
                windowTray = FindWindow("Shell_TrayWnd", null);
                // The count assumes each pass takes 100 ms and ignores how long the lookup itself
                // takes, so the real wait can run longer than maxTimeout.
                timeElapsed += 100;
                Thread.Sleep(100);
            }

            if (windowTray != IntPtr.Zero)
            {
                Log.Debug("Windows tray found.");
                return true;
            }
            else
            {
                Log.Debug("Timeout exceeded when waiting for tray.");
                return false;
            }
        }

    }
}
