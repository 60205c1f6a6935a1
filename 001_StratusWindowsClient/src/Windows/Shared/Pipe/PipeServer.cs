using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;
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
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

        public event ConnectionOpenDelegate OnConnectionOpen;

        public PipeServer(string pipeName, List<PipeAccessRule> rules, string debugName)
        {
            _pipeName = pipeName;
            _rules = rules;
            _debugName = debugName;
        }

        public void Start()
        {
            Log.Info($"{_debugName}: listening on pipe '{_pipeName}'");
            Task.Run(AcceptLoop);
        }

        public void Dispose()
        {
            Log.Debug($"{_debugName}: stop listening");
            _cancellation.Cancel();
        }

        private async Task AcceptLoop()
        {
            while (!_cancellation.IsCancellationRequested)
            {
                NamedPipeServerStream stream = null;
                try
                {
                    stream = CreateStream();
                    await stream.WaitForConnectionAsync(_cancellation.Token);
                    Log.Debug($"{_debugName}: client connected");
                    OnConnectionOpen?.Invoke(new PipeCommunication(new PipeServerCommunication(stream), _debugName));
                }
                catch (OperationCanceledException)
                {
                    stream?.Dispose();
                }
                catch (Exception e)
                {
                    stream?.Dispose();
                    Log.Warn($"{_debugName}: accepting on pipe '{_pipeName}' failed: '{e.Message}'");
                    await Task.Delay(1000);
                }
            }
        }

        private NamedPipeServerStream CreateStream()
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
