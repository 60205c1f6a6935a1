using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using Shared.Base.Stream;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Shared.Debug;
using Windows.Shared.Pipe.Interfaces;

namespace Windows.Shared.Pipe
{
    /// <summary>
    /// Serves the UI on a named pipe: one server stream per client, each handed to the live app
    /// handler as a line-based connection. The first connection is the main one.
    /// </summary>
    public class PipeServiceListener : IServiceListener, IPipeStreamTransceiver
    {
        private readonly string _pipeName;
        private readonly string _debugName;
        private readonly bool _isSso;
        private readonly string _allowedUser;
        private readonly LiveAppHandler _liveAppHandler;
        private readonly object _lock = new object();
        private NamedPipeServerStream _waitingStream;
        private bool _running;

        public event Action<PipeCommunication> OnPipeStreamOpen;

        /// <summary>
        /// With isSso the service hosts the pipe for a user session, so the pipe grants access to
        /// allowedUser ("DOMAIN\name"), besides the system account.
        /// </summary>
        public PipeServiceListener(EmpowerLiveAppFactory empowerLiveAppFactory, string pipeName, bool quitOnConnectionLost, string debugName, bool isSso = false, string allowedUser = null)
        {
            _pipeName = pipeName;
            _debugName = debugName;
            _isSso = isSso;
            _allowedUser = allowedUser;
            _liveAppHandler = new LiveAppHandler(empowerLiveAppFactory, quitOnConnectionLost);
        }

        public void Start()
        {
            _running = true;
            Log.Info($"Listening for UI connections on pipe '{_pipeName}'.");
            Task.Run(AcceptConnections);
        }

        private void AcceptConnections()
        {
            while (_running)
            {
                NamedPipeServerStream stream = null;
                try
                {
                    stream = CreateServerStream();
                    lock (_lock)
                    {
                        if (!_running)
                        {
                            stream.Dispose();
                            return;
                        }

                        _waitingStream = stream;
                    }

                    stream.WaitForConnection();
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is UnauthorizedAccessException)
                {
                    stream?.Dispose();
                    if (_running)
                    {
                        Log.Warn($"Pipe [{_debugName}] failed to accept a connection: '{e.Message}'.");
                        Task.Delay(1000).Wait();
                    }

                    continue;
                }

                lock (_lock)
                {
                    _waitingStream = null;
                }

                Log.Debug($"Pipe [{_debugName}]: client connected.");
                var communication = new PipeCommunication(new PipeServerCommunication(stream), _debugName);
                try
                {
                    OnPipeStreamOpen?.Invoke(communication);
                    _liveAppHandler.CreateLiveApp(new TextLineStreamToMessageCommunication(communication));
                }
                catch (Exception e)
                {
                    Log.Error($"Pipe [{_debugName}] dropped a connection: '{e}'");
                    communication.Dispose();
                }
            }
        }

        private NamedPipeServerStream CreateServerStream()
        {
            if (!_isSso)
            {
                return new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            }

            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            if (_allowedUser != null)
            {
                security.AddAccessRule(new PipeAccessRule(_allowedUser, PipeAccessRights.ReadWrite, AccessControlType.Allow));
            }

            return new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
        }

        /// <summary>
        /// Stops accepting; the connections that are open stay.
        /// </summary>
        public void Dispose()
        {
            Dispose(false);
        }

        public void Dispose(bool killConnections)
        {
            lock (_lock)
            {
                _running = false;
                _waitingStream?.Dispose();
                _waitingStream = null;
            }

            _liveAppHandler.Dispose(killConnections);
        }
    }
}
