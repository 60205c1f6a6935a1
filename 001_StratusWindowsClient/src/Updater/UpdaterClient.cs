using System;
using Shared.Communication;
using Shared.Communication.Rpc.Factory;
using Windows.Shared.Pipe;

namespace Stratus.WindowsClient.Updater
{
    public class UpdaterClient : IDisposable
    {
        private StreamJsonRpc.JsonRpc _jsonRpc;
        private readonly PipeClientFactory _pipeClientFactory;
        /// <summary>
        /// This timeout is passed to PipeClientFactory; its unit is defined there.
        /// </summary>
        private const int ConnectionTimeout = 3;

        public UpdaterClient()
        {
            _pipeClientFactory = new PipeClientFactory("evsatix.updater.service", ConnectionTimeout);
        }

        public void Dispose()
        {
            _jsonRpc?.Dispose();
        }

        /// <summary>
        /// Must be called before TryUpdate, because _jsonRpc is null until then.
        /// </summary>
        public void Start()
        {
            var communicator = _pipeClientFactory.Create();
            _jsonRpc = JsonRpcFactory.CreateJsonRpc(communicator, "UpdaterRpc", null);
            _jsonRpc.StartListening();
        }

        public bool TryUpdate(string path)
        {
            var contract = new Updater.Contracts.UpdateContract { Path = path };

            using var tokenSource = CommunicationHelper.GetTimeoutTokenSource();
            // This blocks on the RPC call. A timeout or fault surfaces as an AggregateException
            // thrown from .Result.
            return _jsonRpc.InvokeWithParameterObjectAsync<bool>("update", contract, tokenSource.Token).Result;
        }
    }
}
