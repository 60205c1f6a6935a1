using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.Logic.Factory;
using Shared.Debug;

namespace Shared.Client.App.Connection
{
    /// <summary>
    /// Tracks the UI connections for the service and decides which one is main: at most one main
    /// connection exists at a time, and a new one is only granted once the previous main has been
    /// torn down.
    /// </summary>
    public class LiveAppHandler
    {
        private bool _disposing;
        private readonly EmpowerLiveAppFactory _empowerLiveAppFactory;

        /// <summary>
        /// Guarded by the lock on _connections; true means the next eligible connection may become
        /// main.
        /// </summary>
        private bool _mainConnectionAvailable = true;
        private readonly List<EmpowerLiveApp> _connections = new List<EmpowerLiveApp>();
        private readonly bool _quitOnConnectionLost;
        private readonly bool _useLimitedRpc;

        public LiveAppHandler(
            EmpowerLiveAppFactory empowerLiveAppFactory, bool quitOnConnectionLost, bool useLimitedRpc = false)
        {
            _empowerLiveAppFactory = empowerLiveAppFactory;
            _quitOnConnectionLost = quitOnConnectionLost;
            _useLimitedRpc = useLimitedRpc;
        }

        public void Dispose(bool killConnections)
        {
            // Once set, teardown no longer removes connections from the list, so a later
            // disconnect does not change the list during or after disposal.
            _disposing = true;

            if (killConnections)
            {
                KillConnections();
            }
        }

        private void KillConnections()
        {
            lock (_connections)
            {
                foreach (var connection in _connections)
                {
                    connection.Dispose();
                }

                _connections.Clear();
            }
        }

        public IDisposable CreateLiveApp(ITextMessageCommunication communication)
        {
            bool mainConnection;

            lock (_connections)
            {
                // Limited-RPC handlers never grant main, so every connection they create is
                // secondary.
                mainConnection = !_useLimitedRpc && _mainConnectionAvailable;

                // Extra main check needed to block incoming main connection while old one is being disposed.
                // The old connection will be disposed only when its OnDisconnect event is firing which doesn't
                // take into account that another connection can be created before the old one is disposed.
                // If the new connection is created and connected before the old is disposed, the new connection would be disposed
                // on old connection disposal.
                if (mainConnection)
                {
                    _mainConnectionAvailable = false;
                }
            }

            Log.Debug($"New incoming connection is main? '{(mainConnection)}'");

            // Created outside the lock, so the factory call does not block other incoming
            // connections.
            var liveApp = _empowerLiveAppFactory.Create(communication, mainConnection);
            StartLiveAppConnection(liveApp);

            return liveApp;
        }

        private void StartLiveAppConnection(EmpowerLiveApp liveApp)
        {
            lock (_connections)
            {
                _connections.Add(liveApp);
            }

            StartConnectionWorker(liveApp);
            Log.Info("UI has connected to service.");
        }

        private void StartConnectionWorker(EmpowerLiveApp liveApp)
        {
            // Subscribed before Start, so a disconnect raised as soon as listening starts still
            // reaches TearDownLiveApp.
            liveApp.OnDisconnect += () =>
            {
                Log.Info("UI connection has disconnected.");
                TearDownLiveApp(liveApp);
            };

            liveApp.Start();
        }

        private void TearDownLiveApp(EmpowerLiveApp liveApp)
        {
            // Skipped during disposal; KillConnections clears the whole list instead.
            if (!_disposing)
            {
                lock (_connections)
                {
                    _connections.Remove(liveApp);
                }
            }

            // Only the main connection frees the main slot, can shut the service down and is
            // disposed here; a secondary is only removed from the list.
            if (!liveApp.IsMainConnection)
            {
                return;
            }

            Log.Debug($"Removing main connection");

            if (_quitOnConnectionLost)
            {
                Log.Info("Shutting down the service because the UI connection is lost.");
                // Runs before Dispose, while the status provider and RPC objects of this
                // connection still exist.
                liveApp.Shutdown();
            }

            liveApp.Dispose();

            lock (_connections)
            {
                // Reopened only after Dispose, so a new connection cannot become main while the
                // old one is still being disposed.
                _mainConnectionAvailable = true;
            }
        }
    }

    [DataContract]
    public class ReadyParams
    {
        [DataMember(Name = "autoLogin")]
        public bool AutoLogin;

        [DataMember(Name = "storedSettingsBlob")]
        public string StoredSettingsBlob;
    }
}
