using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps.Interaction
{
    /// <summary>
    /// Steps through the user-action interactions of one app shortcut, then launches it. Only one
    /// interaction exists at a time; pressing another app discards the current one.
    /// </summary>
    public class AppInteractionHandler : IUserActionEndListener
    {
        private readonly ClientAppStore _clientAppStore;
        private readonly IUserActionInteractionProvider _userActionInteractionProvider;
        private readonly IAppLauncher _appLauncher;
        private AppInteraction? _existingAppInteraction;
        private bool _processNextInteraction;

        public AppInteractionHandler(ClientAppStore clientAppStore, IUserActionInteractionProvider userActionInteractionProvider, IAppLauncher appLauncher)
        {
            _clientAppStore = clientAppStore;
            _userActionInteractionProvider = userActionInteractionProvider;
            _appLauncher = appLauncher;
        }

        public void HandleAppPressed(string id)
        {
            Log.Info($"Starting the process for App Shortcut '{id}'.");

            if (_existingAppInteraction != null)
            {
                DisposeAppInteraction();
            }

            if (!_clientAppStore.StoredAppExists(id))
            {
                // By this point the previous interaction has already been disposed.
                throw new MissingIdException($"Could not retrieve stored client app with ID '{id}'");
            }

            var clientAppStoreFetcher = new ClientAppStoreFetcher(id, _clientAppStore);
            var app = clientAppStoreFetcher.GetClientApp();

            _existingAppInteraction = new AppInteraction(_userActionInteractionProvider, clientAppStoreFetcher, app.DisplayName);
            NextUserActionInteraction();
        }

        public void HandleAppCancelled(string id)
        {
            _existingAppInteraction?.Dispose();
            _existingAppInteraction = null;
        }

        public void SynchronizeInteractions()
        {
            // UserActionFinished only sets a flag. The next step runs here, on the caller of
            // SynchronizeInteractions, not inside the listener callback.
            if (!_processNextInteraction)
            {
                return;
            }

            _processNextInteraction = false;
            NextUserActionInteraction();
        }

        private void NextUserActionInteraction()
        {
            if (_existingAppInteraction == null)
            {
                Log.Warn("App Shortcut is not available for interaction.");
                return;
            }

            try
            {
                if (_existingAppInteraction.InteractionsExists())
                {
                    // Returning here keeps the interaction alive until its user action ends. Every
                    // other path disposes it.
                    _existingAppInteraction.PrepareNextInteraction(this);
                    return;
                }

                AppInteractionFinished();
            }
            catch (MissingIdException e)
            {
                Log.Warn($"Failed to prepare user interaction on app with message '{e.Message}'");
            }

            // When AppInteractionFinished already disposed the interaction, this call finds null
            // and does nothing.
            DisposeAppInteraction();
        }

        public void UserActionFinished()
        {
            _processNextInteraction = true;
        }

        private void AppInteractionFinished()
        {
            var entryUri = _existingAppInteraction.GetAppUri();
            var appDisplayName = _existingAppInteraction.GetAppDisplayName();

            // A blocked interaction still ends in disposal; the app is just not launched.
            if (!_existingAppInteraction.InteractionBlocked())
            {
                try
                {
                    _appLauncher.Launch(entryUri, appDisplayName);
                }
                catch (ErrorMessageException e)
                {
                    Log.Error($"App {entryUri} crashed unexpectedly. {e.Message}");
                }
            }
            else
            {
                Log.Info($"AppShortcut URL was prevented from opening. {entryUri}");
            }

            DisposeAppInteraction();
        }

        private void DisposeAppInteraction()
        {
            _processNextInteraction = false;
            _existingAppInteraction?.Dispose();
            _existingAppInteraction = null;
        }
    }
}
