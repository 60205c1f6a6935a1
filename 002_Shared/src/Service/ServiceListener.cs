using System;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using Shared.Service.Interfaces;
using StreamJsonRpc;

namespace Shared.Service
{
    /// <summary>
    /// Base class for a JsonRpcService. This class sets things up so that subclasses only
    /// need to define and handle the methods they want exposed through the Service.
    /// 
    /// This class will set up the UnixDomainSocket or TCP communication methods available to the device/OS,
    /// and connect it with the JsonRpc instance that subclasses define as the RPC interface.
    ///    To do this, create an IJsonRpcServiceOnConnectionFactory.cs and specify the
    ///     IServiceServerCommunicationFactory for the platform in this class.
    /// </summary>
    public class ServiceListener : IDisposable
    {
        private readonly IServiceServerCommunicationFactory _communicationServerFactory;
        private readonly IJsonRpcServiceOnConnectionFactory _serviceFactory;
        private readonly string _workingDirectory;
        private ICommunicationServer _communicationServer;

        public ServiceListener(IServiceServerCommunicationFactory communicationServerFactory, IJsonRpcServiceOnConnectionFactory serviceFactory, string workingDirectory = null)
        {
            _workingDirectory = workingDirectory;
            _communicationServerFactory = communicationServerFactory;
            _serviceFactory = serviceFactory;
        }

        public void Dispose()
        {
            _communicationServer?.Dispose();
        }

        public void Start()
        {
            // The factory starts the server before handing it back.
            _communicationServer = _communicationServerFactory.Create(_workingDirectory, start: true);
            _communicationServer.OnConnectionOpen += OnConnectionOpen;
        }

        private void OnConnectionOpen(ICommunication communication)
        {
            // JSON-RPC messages are framed as text lines over the raw stream.
            var messageCommunication = new TextLineStreamToMessageCommunication(communication);

            var rpc = JsonRpcFactory.CreateJsonRpc(messageCommunication, "HeadlessRpc", _serviceFactory.CreateService());

            // Each connection gets its own service instance and RPC, which are disposed when the
            // peer disconnects.
            rpc.Disconnected += (sender, e) =>
            {
                rpc.Dispose();
            };
            rpc.StartListening();
        }
    }
}
