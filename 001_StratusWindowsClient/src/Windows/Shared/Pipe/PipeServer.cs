using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;

namespace Windows.Shared.Pipe
{
    /// <summary>
    /// Accepts clients on a named pipe, one pipe instance per client, and raises OnConnectionOpen
    /// with a PipeCommunication for each. Without access rules the pipe keeps the default security.
    /// </summary>
    public class PipeServer : ICommunicationServer
    {
        private readonly string _pipeName;
        private readonly List<PipeAccessRule> _rules;
        private readonly string _debugName;
        private readonly object _lock = new object();
        private NamedPipeServerStream _waitingStream;
        private bool _running;

        public event ConnectionOpenDelegate OnConnectionOpen;

        public PipeServer(string pipeName, List<PipeAccessRule> rules, string debugName)
        {
            _pipeName = pipeName;
            _rules = rules;
            _debugName = debugName;
        }

        public void Start()
        {
            _running = true;
            Log.Info($"Pipe [{_debugName}]: listening on '{_pipeName}'.");
            Task.Run(AcceptConnections);
        }

        /// <summary>
        /// Stops accepting; the connections that are open stay. Disposing the waiting stream ends the
        /// wait, which a cancellation token does not do on every runtime.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                _running = false;
                _waitingStream?.Dispose();
                _waitingStream = null;
            }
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
                    OnConnectionOpen?.Invoke(communication);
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
            if (_rules == null || _rules.Count == 0)
            {
                return new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            }

            var security = new PipeSecurity();
            _rules.ForEach(security.AddAccessRule);
            return new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
        }
    }
}
