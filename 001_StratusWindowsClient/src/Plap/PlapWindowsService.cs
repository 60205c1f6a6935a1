using System.Collections.Concurrent;
using System.ServiceProcess;
using System.Threading.Tasks;
using Shared.Debug;
using Shared.Service.Interfaces;
using Stratus.WindowsClient.Plap.Login;
using Stratus.WindowsClient.Updater;
using Windows.Shared.Service;
using Windows.Shared.UserSessionInfo;

namespace Stratus.WindowsClient.Plap
{
    /// <summary>
    /// Runs the SSO service under the service control manager and hands Windows logons and logoffs
    /// to the login context handler, which starts the UI for the user signed in through PLAP.
    /// </summary>
    public class PlapWindowsService : WindowsService, ISystemService
    {
        private readonly PlapService _plapService;
        private readonly UserLoginContextHandler _userLoginContextHandler;
        private readonly ConcurrentDictionary<int, WindowsUser> _sessionUsers = new ConcurrentDictionary<int, WindowsUser>();
        private readonly object _sessionLock = new object();

        public PlapWindowsService(PlapService plapService, UserLoginContextHandler userLoginContextHandler) : base(plapService)
        {
            _plapService = plapService;
            _userLoginContextHandler = userLoginContextHandler;
            CanHandleSessionChangeEvent = true;
        }

        /// <summary>
        /// An installation that waited for the reboot is finished before the service starts.
        /// </summary>
        public void StartService(bool blocking = false)
        {
            InstallOnReboot.Install();
            _plapService.StartService(blocking);
        }

        protected override void OnStart(string[] args) => StartService();

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            var sessionId = changeDescription.SessionId;
            switch (changeDescription.Reason)
            {
                case SessionChangeReason.SessionLogon:
                    var user = WindowsUser.FromSession(sessionId);
                    if (user == null)
                    {
                        Log.Warn($"No user found for new session '{sessionId}'");
                        return;
                    }
                    _sessionUsers[sessionId] = user;
                    // Starting the UI waits for the shell, so it runs off the service control thread.
                    Task.Run(() => { lock (_sessionLock) _userLoginContextHandler.NewSessionUser(user); });
                    break;
                case SessionChangeReason.SessionLogoff:
                    if (_sessionUsers.TryRemove(sessionId, out var removedUser))
                    {
                        Task.Run(() => { lock (_sessionLock) _userLoginContextHandler.RemovedSessionUser(removedUser); });
                    }
                    break;
            }
        }
    }
}
