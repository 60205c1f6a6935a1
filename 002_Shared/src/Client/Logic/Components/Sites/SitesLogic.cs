using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Shared.Base;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Vpn;
using Shared.Extensions;
using Shared.Debug;
using Site = Shared.Client.Vpn.Site;

namespace Shared.Client.Logic.Components.Sites
{
    /// <summary>
    /// Keeps one SiteLogic per site id in step with the reported statuses and processes them in
    /// parallel each tick.
    /// </summary>
    public class SitesLogic : IClientAppSourcesProvider
    {
        private readonly IGatewayLogicFactory _gatewayLogicFactory;
        private readonly int _logoutTimeout;

        private readonly Dictionary<string, SiteLogic> _siteLogics = new Dictionary<string, SiteLogic>();

        private bool _appSourceChanged;
        private int _appSourceCount;

        public LogicStatus Status { get; private set; }

        public SitesLogic(IGatewayLogicFactory gatewayLogicFactory, int logoutTimeout)
        {
            _gatewayLogicFactory = gatewayLogicFactory;
            _logoutTimeout = logoutTimeout;
        }

        public List<Site> GetSites()
        {
            return _siteLogics?.Select(pair => pair.Value)?.Select(siteLogic => new Site(siteLogic.SiteInfo)
            {
                Connected = siteLogic.IsConnected
            }).ToList();
        }

        public void Dispose()
        {
            Log.Debug($"Dispose all {_siteLogics.Count} siteLogics");

            // Sites are disposed in parallel and the wait is bounded by _logoutTimeout
            // milliseconds. The dictionary is cleared even if some disposals are still running.
            StartAndWaitForTasks(_siteLogics.Select(siteLogic => new Task(() => { siteLogic.Value.Dispose(); })).ToList(), _logoutTimeout);
            _siteLogics.Clear();
        }

        public bool AppSourceProvidersChanged(out IEnumerable<IClientAppSourceProvider> sources)
        {
            lock (_siteLogics)
            {
                // A new list is reported only when a source flagged a change or the number of
                // sites differs from the last report.
                if (!_appSourceChanged && _appSourceCount == _siteLogics.Count)
                {
                    sources = null;
                    return false;
                }

                sources = _siteLogics.Values.Select(logic => logic.ClientAppSource);
                _appSourceCount = _siteLogics.Count;
                _appSourceChanged = false;
                return true;
            }
        }

        /// <summary>
        /// Raised by the sites' ClientAppSource, which may happen from the site tasks on other
        /// threads, hence the lock.
        /// </summary>
        void ClientAppSourceChanged(string id)
        {
            lock (_siteLogics)
            {
                Log.Debug(id.CreateCallerLog("AppSource updated"));
                _appSourceChanged = true;
            }
        }

        /// <summary>
        /// Status stays Working until every site is connected. With no sites at all, it becomes
        /// Idle.
        /// </summary>
        public void SynchronizeSites(Types.Sites sites, bool hasChanged, Time currentTime)
        {
            Status = LogicStatus.Working;
            if (hasChanged)
            {
                UpdateSites(sites);
            }

            ProcessSites(currentTime, sites.Statuses);

            if (AreAllSiteLogicsIdle())
                Status = LogicStatus.Idle;
        }
        
        private void UpdateSites(Types.Sites sites)
        {
            var siteIds = sites.Statuses.Keys.ToList();

            // The ids are copied to a list first because RemoveSiteLogic changes the dictionary
            // during the loop.
            foreach (var deletedSiteId in FindDeletedSiteLogics(siteIds).ToList())
            {
                if (_siteLogics.ContainsKey(deletedSiteId))
                {

                    Log.Info($"Removing Site '{deletedSiteId}' as it doesn't exist anymore.");
                    RemoveSiteLogic(deletedSiteId);
                }
            }
            
            foreach (var newSiteId in FindNewSites(siteIds).ToList())
            {
                Log.Debug($"Add sitelogic with id '{newSiteId}'");
                _siteLogics[newSiteId] = CreateSiteLogic(newSiteId);
            }
        }

        private SiteLogic CreateSiteLogic(string siteId)
        {
            var siteLogic = new SiteLogic(siteId, _gatewayLogicFactory);

            siteLogic.ClientAppSource.OnSourceChanged += ClientAppSourceChanged;

            return siteLogic;
        }

        private void RemoveSiteLogic(string siteId)
        {
            // Unsubscribes before disposal so this object no longer hears from the source of a
            // removed site.
            _siteLogics[siteId].ClientAppSource.OnSourceChanged -= ClientAppSourceChanged;

            _siteLogics[siteId].Dispose();
            _siteLogics.Remove(siteId);
        }

        private void ProcessSites(Time currentTime, IReadOnlyDictionary<string, SiteStatus> siteStatuses)
        {

            var siteUpdateTasks = new List<Task>();
            foreach (var (_, siteLogic) in _siteLogics)
            {
                var siteId = siteLogic.SiteInfo.SiteId;
                // Every tracked site must have an entry in siteStatuses, or the indexer throws
                // KeyNotFoundException.
                var siteStatus = siteStatuses[siteId];
                // A site that is Up is processed only when it needs an update. Sites in any other
                // state are processed every tick.
                if (siteLogic.NeedsUpdate || siteStatus.SiteState != SiteState.Up)
                    siteUpdateTasks.Add(new Task(() => { siteLogic.Process(siteStatus, currentTime); }));

            }
            StartAndWaitForTasks(siteUpdateTasks);
        }

        /// <summary>
        /// The tasks are created unstarted and started here. The timeout is in milliseconds and is
        /// infinite by default. A timeout is not reported, and for a failure only the first inner
        /// exception is logged.
        /// </summary>
        private static void StartAndWaitForTasks(List<Task> tasks, int timeout = System.Threading.Timeout.Infinite)
        {
            foreach (var task in tasks)
                task.Start(TaskScheduler.Default);

            try
            {
                Task.WaitAll(tasks.ToArray(), timeout);
            }
            catch (AggregateException ex)
            {
                Log.Error($"AggregateException of type '{ex.InnerException?.GetType()}' " +
                          $"with message '{ex.InnerException?.Message}' and stacktrace '{ex.InnerException?.StackTrace}']");
            }
        }

        private bool AreAllSiteLogicsIdle()
        {
            return _siteLogics.Values.All(siteLogic => siteLogic.IsConnected);
        }

        private IEnumerable<string> FindNewSites(IList<string> siteIds)
        {
            // A null id list yields no new sites.
            if (siteIds == null)
                return new List<string>();

            return siteIds.Where(siteId => !_siteLogics.ContainsKey(siteId)).ToList();
        }

        private IEnumerable<string> FindDeletedSiteLogics(ICollection<string> siteIds)
        {
            // A null id list yields no deletions.
            if (siteIds == null)
                return new List<string>();

            return _siteLogics.Select(sitePair => sitePair.Value).Select(siteLogic => siteLogic.SiteInfo.SiteId).Where(siteId => !siteIds.Contains(siteId)).ToList();
        }
    }
}
