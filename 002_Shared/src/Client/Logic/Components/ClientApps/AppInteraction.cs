using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps
{
    /// <summary>
    /// One press of an app shortcut: walks the app's active remedies one group at a time (the
    /// remedies of a group are alternatives, shown together), reading the app afresh each step.
    /// </summary>
    public class AppInteraction : IDisposable
    {
        private readonly IUserActionInteractionProvider _interactionProvider;
        private readonly ClientAppStoreFetcher _fetcher;
        private readonly string _displayName;
        private readonly HashSet<string> _shownGroups = new HashSet<string>();
        private string _lastUri;

        public AppInteraction(IUserActionInteractionProvider interactionProvider, ClientAppStoreFetcher fetcher, string displayName)
        {
            _interactionProvider = interactionProvider;
            _fetcher = fetcher;
            _displayName = displayName;
        }

        public bool InteractionsExists() => NextRemedies().Any();

        public void PrepareNextInteraction(IUserActionEndListener listener)
        {
            var remedies = NextRemedies().First();
            _shownGroups.Add(remedies.Key);
            Log.Info($"App Shortcut '{_displayName}' needs remedy '{string.Join("' or '", remedies.Select(remedy => remedy.Name))}'.");

            var props = new ConsumableProperties { DisplayName = _displayName, Dismissible = true };
            var consumables = remedies.Select(remedy => remedy.Consumable).ToList();
            if (consumables.Count == 1)
            {
                _interactionProvider.CreateUserInteraction(consumables[0], listener, props);
            }
            else
            {
                _interactionProvider.CreateMultipleUserInteractions(consumables, listener, props);
            }
        }

        /// <summary>
        /// The URI read at the last step, so it is the app's latest.
        /// </summary>
        public string GetAppUri() => _lastUri;

        public string GetAppDisplayName() => _displayName;

        /// <summary>
        /// The app stays closed while it is blocked or still has an active remedy.
        /// </summary>
        public bool InteractionBlocked()
        {
            var app = _fetcher.GetClientApp();
            return app.IsBlocked() || app.Remedies.Any(remedy => remedy.Active);
        }

        /// <summary>
        /// Active remedies that can be prompted and were not shown yet in this interaction, by group;
        /// a remedy without a group is a group of its own. A blocked app has none.
        /// </summary>
        private IEnumerable<IGrouping<string, ClientAppRemedy>> NextRemedies()
        {
            var app = _fetcher.GetClientApp();
            _lastUri = app.Data.Uri;
            if (app.IsBlocked())
            {
                return Enumerable.Empty<IGrouping<string, ClientAppRemedy>>();
            }

            return app.Remedies
                .Select((remedy, index) => (remedy, group: remedy.GroupId ?? $"#{index}"))
                .Where(entry => entry.remedy.Active && entry.remedy.Consumable != null && !_shownGroups.Contains(entry.group))
                .GroupBy(entry => entry.group, entry => entry.remedy);
        }

        public void Dispose()
        {
            _interactionProvider.TryRemoveExisting();
        }
    }
}
