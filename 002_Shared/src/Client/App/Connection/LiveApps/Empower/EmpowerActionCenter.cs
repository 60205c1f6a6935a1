using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.Logic.Profile;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
    public delegate void ViewActionUpdatedDelegate(IViewAction loginAction);

    public delegate void UserActionsUpdatedDelegate(List<IUserAction> userActions);

    public delegate void CurrentViewUpdatedDelegate(ModelViewType view);

    public delegate void SitesUpdatedDelegate(List<Site> sites);

    public delegate void AppShortcutsUpdatedDelegate(List<AppShortcut> appShortcuts);

    public delegate void SendStateDelegate(ModelData modelData);

    public delegate void EntitlementListUpdatedDelegate(List<SiteEntitlements> entitlements);
    
    /// <summary>
    /// Adapter between the action hub and the UI: it subscribes to hub events in the constructor
    /// and re-raises them as UI-shaped events.
    /// </summary>
    public class EmpowerActionCenter : IDisposable
    {
        public SetupLogic SetupLogic => ActionCenter.SetupLogic;

        public IViewAction ViewAction
        {
            get
            {
                var actions = ActionCenter.GetPendingConsumerActions();

                // Null when the hub reports no pending actions at all.
                return actions == null ? null : actions.FindFirstViewAction();
            }
        }

        public AppSettings AppSettings => ActionCenter.AppSettings;
        public ModelViewType CurrentView => ConnectionStatusToViewParser.Parse(ActionCenter.ConnectionStatus, AppSettings.Setup, ViewAction);
        private IActionCenterConsumer ActionCenter { get; }

        public EmpowerActionCenter(IActionCenterConsumer actionCenter)
        {
            ActionCenter = actionCenter;
            // Both handlers run for the same hub event, in this order: view action first, then the
            // user action list.
            ActionCenter.OnPendingConsumerActionsUpdated += ViewActionUpdated;
            ActionCenter.OnPendingConsumerActionsUpdated += UserActionsUpdated;
            ActionCenter.OnConnectionStatus += CurrentViewUpdated;
            ActionCenter.OnSitesUpdated += SitesUpdated;
            ActionCenter.OnSendCurrentState += SendState;
            ActionCenter.OnAppShortcutsUpdated += AppShortcutsUpdated;
            ActionCenter.OnSessionDetailsChanged += SessionDetailsUpdated;
            ActionCenter.OnEntitlementTokenUpdated += HandleOnEntitlementTokenUpdated;
        }

        public event ViewActionUpdatedDelegate OnViewActionUpdated;
        public event UserActionsUpdatedDelegate OnUserActionsUpdated;
        public event CurrentViewUpdatedDelegate OnCurrentViewUpdated;
        public event SitesUpdatedDelegate OnSitesUpdated;
        public event AppShortcutsUpdatedDelegate OnAppShortcutsUpdated;
        public event AppSettingsUpdatedDelegate OnAppSettingsUpdated;
        public event SessionDetailsUpdatedDelegate OnSessionDetailsUpdated;
        public event SendStateDelegate OnSendCurrentState;
        public event EntitlementListUpdatedDelegate OnEntitlementListUpdated;

        /// <summary>
        /// Unsubscribes every handler added in the constructor; keep both lists in step or the hub
        /// keeps this object alive and calling it.
        /// </summary>
        public void Dispose()
        {
            ActionCenter.OnPendingConsumerActionsUpdated -= ViewActionUpdated;
            ActionCenter.OnPendingConsumerActionsUpdated -= UserActionsUpdated;
            ActionCenter.OnConnectionStatus -= CurrentViewUpdated;
            ActionCenter.OnSitesUpdated -= SitesUpdated;
            ActionCenter.OnSendCurrentState -= SendState;
            ActionCenter.OnAppShortcutsUpdated -= AppShortcutsUpdated;
            ActionCenter.OnSessionDetailsChanged -= SessionDetailsUpdated;
            ActionCenter.OnEntitlementTokenUpdated -= HandleOnEntitlementTokenUpdated;
        }


        public void CleanUp()
        {
            ActionCenter.UserActionToId.Clear();
        }

        public void RespondToSetLocale(string locale)
        {
            ActionCenter.SetLocale(locale);
        }

        /// <summary>
        /// Each settings setter raises OnAppSettingsUpdated afterwards so the UI sees the new
        /// values; locale does not.
        /// </summary>
        public void RespondToAutoStart(bool autoStart)
        {
            ActionCenter.SetAutoStart(autoStart);
            SettingsUpdated();
        }

        public void RespondToAutoSaml(bool autoSaml)
        {
            ActionCenter.SetAutoSaml(autoSaml);
            SettingsUpdated();
        }

        public void RespondToKeepCredentials(bool value)
        {
            ActionCenter.SetKeepCredentials(value);
            SettingsUpdated();
        }

        public void RespondToPinCaching(bool pinCaching)
        {
            ActionCenter.SetPinCaching(pinCaching);
            SettingsUpdated();
        }

        public void RespondToClientUpdate(string id)
        {
            // Marks the action as processing before submitting, so a state sent during submit
            // already shows it busy.
            if (GetAction(id) is NewClientUpdateAction clientUpdateAction)
            {
                clientUpdateAction.Processing = true;
                clientUpdateAction.Submit();
            }
            else
            {
                // Any id that is unknown or not a client update action throws.
                throw new Exception($"Could not find clientUpdateAction with id '{id}'");
            }
        }

        public void RespondToAppTriggered(string id)
        {
            ActionCenter.AppTriggered(id);
        }

        public void RespondAppCancelled(string id)
        {
            ActionCenter.AppCancelled(id);
        }

        public IUserAction GetAction(string id)
        {
            // A missing id leaves userAction at its default, which for a reference type is null,
            // so the throw below covers it.
            ActionCenter.UserActionToId.GetObjectFromId(id, out var userAction);
            if (userAction == null)
                throw new Exception($"Could not find userAction with id '{id}'");

            return userAction;
        }

        public void ActivateAction(string id)
        {
            GetAction(id).Activate();
        }

        public void DeactivateAction(string id)
        {
            ActionCenter.DeactivateAction(id);
        }

        private void SendState()
        {
            // Builds a full snapshot in one go; AppShortcuts is null when the hub has no shortcut
            // store.
            ModelData modelData = new ModelData(AppSettings)
            {
                View = ConnectionStatusToViewParser.Parse(ActionCenter.ConnectionStatus, AppSettings.Setup, ViewAction),
                SessionDetails = ActionCenter.SessionDetails,
                UserActions = GetUserActions(),
                AppShortcuts = ActionCenter.AppShortcutStore?.GetShortcuts().ToList(),
                Sites = ActionCenter.Sites,
                SiteEntitlements = ActionCenter.SiteEntitlements
            };

            OnSendCurrentState?.Invoke(modelData);
        }

        private void ViewActionUpdated()
        {
            // Unlike the ViewAction property, this assumes the pending list is never null. Nothing
            // is raised when no view action is pending.
            var viewAction = ActionCenter.GetPendingConsumerActions().FindFirstViewAction();
            if (viewAction == null)
                return;

            // Passes the property, which queries the pending actions a second time.
            OnViewActionUpdated?.Invoke(ViewAction);
        }

        private List<IUserAction> GetUserActions()
        {
            var userActions = ActionCenter.GetPendingConsumerActions().GetUserActions();

            return userActions;
        }

        private void UserActionsUpdated()
        {
            var userActions = GetUserActions();
            // OTP seed actions are submitted on the thread pool without waiting, so the UI list is
            // raised without blocking on them.
            var seedActions = ActionCenter.GetPendingConsumerActions().FindAll(action => action is OtpSeedInformationAction);

            foreach (var seedAction in seedActions)
            {
                Task.Run(() => seedAction.Submit());
            }

            OnUserActionsUpdated?.Invoke(userActions);
        }

        private void CurrentViewUpdated(ConnectionStatus connectionStatus)
        {
            // Dropping the id map on disconnect makes ids handed out earlier unresolvable by
            // GetAction.
            if (connectionStatus == ConnectionStatus.Disconnecting)
                CleanUp();

            var view = ConnectionStatusToViewParser.Parse(connectionStatus, AppSettings.Setup, ViewAction);

            OnCurrentViewUpdated?.Invoke(view);
        }

        private void SitesUpdated()
        {
            List<Site> sites = ActionCenter.Sites;

            OnSitesUpdated?.Invoke(sites);
        }

        private void AppShortcutsUpdated(AppShortcutStore appShortcutStore)
        {
            List<AppShortcut> list = appShortcutStore.GetShortcuts().ToList();
            OnAppShortcutsUpdated?.Invoke(list);
        }

        private void SettingsUpdated()
        {
            OnAppSettingsUpdated?.Invoke(AppSettings);
        }

        private void SessionDetailsUpdated()
        {
            OnSessionDetailsUpdated?.Invoke(ActionCenter.SessionDetails);
        }

        private void HandleOnEntitlementTokenUpdated()
        {
            OnEntitlementListUpdated?.Invoke(ActionCenter.SiteEntitlements);
        }

        public void Logout()
        {
            // Logout keeps stored credentials only when the user chose to; Disconnect below never
            // asks to clear them.
            ActionCenter.Logout(null, !AppSettings.KeepCredentials);
        }

        public void Disconnect()
        {
            ActionCenter.Logout(null, false);
        }

        public void Suspend()
        {
            ActionCenter.Suspend();
        }

        public void Resume()
        {
            ActionCenter.Resume();
        }

        public void ShutdownClient()
        {
            ActionCenter.Shutdown();
        }

        public void Ready(ReadyParams readyParams)
        {
            ActionCenter.Ready(readyParams);
        }
    }
}
