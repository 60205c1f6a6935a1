using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Tokens;
using Shared.Client.Vpn;

namespace Shared.Client.App.Connection.LiveApps.Empower.Types
{
    /// <summary>
    /// Plain value copy of one client app, built from a StoredClientApp for the UI store; Remedies
    /// is shared by reference, not copied.
    /// </summary>
    public struct AppShortcut
    {
        public string Id;
        public string Name;
        public string EntitlementName;
        public string SiteName;
        public string SiteShortName;
        public string Description;
        public string[] BlockedDescription;
        public string Uri;
        public int IconColor;
        public bool IsAvailable;
        public bool IsConnected;
        public List<ClientAppRemedy> Remedies;

        /// <summary>
        /// Keeps the source dictionary's keys; each value becomes its own list, so later changes to
        /// the concurrent dictionary do not reach the result.
        /// </summary>
        public static AppShortcutStore FromClientApps(
            System.Collections.Concurrent.ConcurrentDictionary<string, IEnumerable<StoredClientApp>> sourceClientAppsEnumerable)
        {
            AppShortcutStore newClientApps = new AppShortcutStore();
            foreach (KeyValuePair<string, IEnumerable<StoredClientApp>> client in sourceClientAppsEnumerable)
            {
                newClientApps.Add(client.Key, FromClientApp(client.Value));
            }

            return newClientApps;
        }

        /// <summary>
        /// The Select is materialised with ToList at once, so the store holds a snapshot rather
        /// than a lazy query over the stored apps.
        /// </summary>
        private static List<AppShortcut> FromClientApp(IEnumerable<StoredClientApp> storedClientApp) =>
            storedClientApp.Select(app => new AppShortcut
            {
                Id = app.ClientApp.Id,
                Name = app.ClientApp.DisplayName,
                EntitlementName = app.ClientApp.EntitlementName,
                Description = app.ClientApp.Data.Description,
                BlockedDescription = app.ClientApp.BlockedDescription,
                SiteName = app.ClientApp.SiteName,
                SiteShortName = app.ClientApp.SiteShortName,
                Uri = app.ClientApp.Data.Uri,
                IconColor = app.ClientApp.Data.Color,
                IsAvailable = !app.ClientApp.IsBlocked(),
                IsConnected = app.Connected,
                Remedies = app.ClientApp.Remedies
            }).ToList();
    }

    /// <summary>
    /// Mutable state model that the outgoing logic turns into a SetModelContract. AppSettings and
    /// ClientSettings are read live from the status provider on each access, not captured.
    /// </summary>
    public class ModelData
    {
        private readonly StatusProvider _statusProvider;
        public ModelViewType View;
        public AppSettings AppSettings => _statusProvider.AppSettings;
        public ControllerDefinedClientSettings ClientSettings => _statusProvider.ClientSettings;

        public SessionDetailsContract SessionDetails = new SessionDetailsContract();

        public List<IUserAction> UserActions = new List<IUserAction>();

        public List<Site> Sites = new List<Site>();
        public List<AppShortcut> AppShortcuts = new List<AppShortcut>();
        public List<SiteEntitlements> SiteEntitlements = new List<SiteEntitlements>();

        public ModelData(StatusProvider statusProvider)
        {
            _statusProvider = statusProvider;
        }

        /// <summary>
        /// Only the four session views count as logged in; Login, Setup and any value added to the
        /// enum later return false.
        /// </summary>
        public static bool IsLoggedIn(ModelViewType type)
        {
            return type switch
            {
                ModelViewType.Connecting => true,
                ModelViewType.Connected => true,
                ModelViewType.NoneConnected => true,
                ModelViewType.PartiallyConnected => true,
                ModelViewType.Login => false,
                ModelViewType.Setup => false,
                _ => false
            };
        }
    }
}
