using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using Stratus.WindowsClient.Plap.Login.Interfaces;
using Stratus.WindowsClient.Plap.RpcService.Interfaces;
using Stratus.WindowsClient.SettingsManagement;
using Windows.Shared.UserSessionInfo;

namespace Stratus.WindowsClient.Plap.Login
{
    /// <summary>
    /// Will handle the setup of a user login context and windows tray for PLAP.
    /// </summary>
    public class UserLoginContextHandler : IPlapSessionConsumer
    {
        private readonly StatusProvider               _statusProvider;
        private readonly IUserLoginContextFactory _userLoginContextFactory;
        private readonly ServiceSettingsManager       _settingsManager;

        private UserLoginContext _userLoginContext;
        public string PlapUser { get; private set; }
        public bool UserPlapSessionIsActive { get; private set; }

        public UserLoginContextHandler(StatusProvider statusProvider, IUserLoginContextFactory userLoginContextFactory, ServiceSettingsManager settingsManager)
        {
            _statusProvider        = statusProvider;
            _userLoginContextFactory = userLoginContextFactory;
            _settingsManager       = settingsManager;
        }

        /// <summary>
        /// Will start a new windows tray application in the new user session and report launches back.
        /// </summary>
        /// <param name="user">The user of the new session that logged in.</param>
        public void NewSessionUser(WindowsUser user)
        {
            var username = user.CreateUserString();
            
            Log.Debug($"New session as user '{username}', with expected user as '{PlapUser}'.");

            // Sessions of any user other than the one who logged in through PLAP are ignored.
            if (PlapUser != username)
                return;
            
            Log.Info($"Creating new login context for user '{user.Name}.'");

            // Leaves service mode before the user context starts. RemoveLoginContext switches back
            // to service mode.
            _settingsManager.OverrideIsService(false);
            _statusProvider.SetDisplayName(user.Name);
            _userLoginContext = _userLoginContextFactory.Create(user);

            // Result blocks this call until the start attempt finishes.
            if (_userLoginContext.RunAsync().Result)
            {
                Log.Info("User process successfully started.");
                UserPlapSessionIsActive = true;
            }
            else
            {
                Log.Error("User process could not be started.");
                _userLoginContext.Dispose();
                UserPlapSessionIsActive = false;
            }
        }

        /// <summary>
        /// Removes the login context if it exists.
        /// </summary>
        /// <param name="user">The user of the closed session.</param>
        public void RemovedSessionUser(WindowsUser user)
        {
            var username = user.CreateUserString();
            
            Log.Debug($"Session removal detected for '{username}', with expected user '{PlapUser}'");

            if (PlapUser != username)
                return;
            
            Log.Info("The currently logged in PLAP user has logged out");

            // Cleared before the context is removed.
            UserPlapSessionIsActive = false;
            
            RemoveLoginContext();
        }

        public void LoggedInPlapUser(string username, string domain)
        {
            var loggedInUsername = WindowsUser.CreateUserString(username, domain);
            
            Log.Info($"User has logged in to EvsaTix from PLAP as '{loggedInUsername}'");

            // A new PLAP login replaces any running context.
            if (_userLoginContext != null)
            {
                Log.Info("New login on PLAP, remove current context");
                RemoveLoginContext();
            }

            // Set after the removal, because RemoveLoginContext clears PlapUser.
            PlapUser = loggedInUsername;
        }
        
        public void LoggedOutPlapUser()
        {
            Log.Info("User has requested logout from EvsaTix using PLAP");

            RemoveLoginContext();
        }

        /// <summary>
        /// Also logs out the status provider and restores service mode. Runs the same way when no
        /// context exists.
        /// </summary>
        private void RemoveLoginContext()
        {
            _userLoginContext?.Dispose();
            _userLoginContext = null;
            PlapUser = null;
            _statusProvider.Logout(null, true);
            _settingsManager.OverrideIsService(true);
        }
    }
}
