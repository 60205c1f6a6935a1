/*
 * Decides whether this client process should be active for the current Windows session. The
 * constructor reads once whether the app runs as a normal desktop app and records the process's
 * session ID; ShouldIBeRunning compares these with the active console session on each call and
 * logs only when its answer changes.
 */
using Torlavio.Stratus.WindowsClient.Properties;
using Microsoft.Win32;
using Shared.Cryptography;
using Shared.Debug;
using Windows.Shared.Resources;
using Windows.Shared.SettingsManagement;
using Shared.Client.App.Interfaces;
using System.Diagnostics;
using Windows.Shared.GlobalControllerSettings;
using Windows.Shared.UserSessionInfo;

namespace Stratus.WindowsClient.SettingsManagement
{
    public class UserPlatformTools : IPlatformTools
    {
        public UserPlatformTools()
        {
            _isNormalDesktopApp = RegistryManager.ReadRegValueInt(RegistryQueries.RegistryApplicationNormalDesktop, RegistryView.Default) != 0;
            _processSessionId = Process.GetCurrentProcess().SessionId;
            Log.Info($"Is normal desktop app: {_isNormalDesktopApp}, Process Session ID: {_processSessionId}");
        }

        public bool ShouldIBeRunning
        {
            get
            {
                uint sessionId = _isNormalDesktopApp ? Session.GetActiveConsoleSessionId() : 0;
                // Outside normal desktop mode the answer is true. Otherwise it is true in the
                // console session or when that session is inactive; for example, a process in
                // session 2 with an active console session 1 gives false.
                bool shouldBeRunning = !_isNormalDesktopApp || (long)sessionId == _processSessionId || !Session.IsSessionActive(sessionId);
                if (shouldBeRunning != _current)
                {
                    _current = shouldBeRunning;
                    Log.Info("Active Session: " + _current);
                }

                return shouldBeRunning;
            }
        }

        public bool Pause
        {
            set { }
        }
        private readonly bool _isNormalDesktopApp;
        private readonly int _processSessionId;

        public void ClearCookies()
        {
        }

        /// <summary>
        /// Starts true, so the first log line appears only once the answer becomes false.
        /// </summary>
        private bool _current = true;
    }

}
