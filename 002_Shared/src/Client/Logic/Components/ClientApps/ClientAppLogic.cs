using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.ClientApps.Interaction;
using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps
{
    /// <summary>
    /// Keeps the session's app shortcuts: the entitlement token's shortcuts per site, replaced by
    /// the apps a site's gateway reports, published to the action center. Presses and cancels from
    /// the UI are queued and handled on the logic thread in Process.
    /// </summary>
    public class ClientAppLogic : IDisposable
    {
        private readonly IClientAppSourcesProvider _sourcesProvider;
        private readonly IActionCenter _actionCenter;
        private readonly ITokenProvider _tokenProvider;
        private readonly ClientAppStore _store = new ClientAppStore();
        private readonly AppInteractionHandler _interactionHandler;
        private readonly ConcurrentQueue<(string Id, bool Pressed)> _appEvents = new ConcurrentQueue<(string, bool)>();
        private readonly object _lock = new object();
        private List<IClientAppSourceProvider> _sources = new List<IClientAppSourceProvider>();
        private Dictionary<string, List<ClientApp>> _entitlementApps = new Dictionary<string, List<ClientApp>>();
        private bool _entitlementAppsChanged;

        public ClientAppLogic(IClientAppSourcesProvider sourcesProvider, IUserActionInteractionProvider interactionProvider,
            IActionCenter actionCenter, ITokenProvider tokenProvider)
        {
            _sourcesProvider = sourcesProvider;
            _actionCenter = actionCenter;
            _tokenProvider = tokenProvider;
            _interactionHandler = new AppInteractionHandler(_store, interactionProvider, actionCenter);

            _actionCenter.OnAppTriggered += HandleAppTriggered;
            _actionCenter.OnAppCancelled += HandleAppCancelled;
            _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdated;
        }

        /// <summary>
        /// The next Process publishes the shortcuts.
        /// </summary>
        public void ParseEntitlementToken(List<SiteEntitlements> siteEntitlements)
        {
            var apps = new Dictionary<string, List<ClientApp>>();
            foreach (var site in siteEntitlements)
            {
                apps[site.Name] = ClientAppParser.ParseEntitlementApps(site);
            }

            lock (_lock)
            {
                _entitlementApps = apps;
                _entitlementAppsChanged = true;
            }
        }

        public void Process()
        {
            var changed = false;
            if (_sourcesProvider.AppSourceProvidersChanged(out var sources))
            {
                _sources = sources.ToList();
                changed = true;
            }

            lock (_lock)
            {
                changed |= _entitlementAppsChanged || _sources.Any(source => source.SourceChanged);
                _entitlementAppsChanged = false;
            }

            if (changed)
            {
                UpdateStore();
            }

            while (_appEvents.TryDequeue(out var appEvent))
            {
                if (!appEvent.Pressed)
                {
                    _interactionHandler.HandleAppCancelled(appEvent.Id);
                    continue;
                }

                try
                {
                    _interactionHandler.HandleAppPressed(appEvent.Id);
                }
                catch (MissingIdException e)
                {
                    Log.Warn(e.Message);
                }
            }

            _interactionHandler.SynchronizeInteractions();
        }

        /// <summary>
        /// Sources are keyed by site name, as the entitlements are. A site whose gateway reports no
        /// apps keeps its entitlement shortcuts; a site with no source yet shows them as not connected.
        /// </summary>
        private void UpdateStore()
        {
            Dictionary<string, List<ClientApp>> entitlementApps;
            lock (_lock)
            {
                entitlementApps = _entitlementApps;
            }

            _store.Apps.Clear();
            foreach (var source in _sources)
            {
                var apps = source.ConsumeClientApps();
                if (apps.Count == 0 && entitlementApps.TryGetValue(source.Id, out var siteApps))
                {
                    apps = siteApps;
                }

                _store.Apps[source.Id] = apps.Select(app => new StoredClientApp(app, source.IsOnline)).ToList();
            }

            foreach (var site in entitlementApps.Where(site => !_store.Apps.ContainsKey(site.Key)))
            {
                _store.Apps[site.Key] = site.Value.Select(app => new StoredClientApp(app, false)).ToList();
            }

            Log.Debug($"App shortcuts updated: {_store.Apps.Values.Sum(apps => apps.Count())} apps from {_store.Apps.Count} sites.");
            _actionCenter.AppShortcutStore = AppShortcut.FromClientApps(_store.Apps);
        }

        private void HandleAppTriggered(string id) => _appEvents.Enqueue((id, true));

        private void HandleAppCancelled(string id) => _appEvents.Enqueue((id, false));

        private void HandleEntitlementTokensUpdated(AuthorizationData authorizationData) =>
            ParseEntitlementToken(authorizationData.SiteEntitlements);

        public void Dispose()
        {
            _actionCenter.OnAppTriggered -= HandleAppTriggered;
            _actionCenter.OnAppCancelled -= HandleAppCancelled;
            _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdated;
            _interactionHandler.HandleAppCancelled(null);
        }
    }
}
