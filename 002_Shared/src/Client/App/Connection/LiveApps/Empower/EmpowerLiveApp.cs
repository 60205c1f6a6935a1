using System;
using System.IO;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.Logic.Components.Ui;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
    /// <summary>
    /// One UI connection: an RPC service for incoming calls plus the logic that pushes outgoing
    /// contracts, over newline-delimited JSON on the communication's "EmpowerRpc" stream.
    /// </summary>
    public class EmpowerLiveApp : IDisposable
    {
        private readonly StreamJsonRpc.JsonRpc _jsonRpc;
        private readonly EmpowerIncomingContractLogic _incomingContractLogic;
        private readonly EmpowerOutgoingContractLogic _outgoingContractLogic;
        private readonly StatusProvider _statusProvider;

        public bool IsMainConnection { get; }
        public object JsonRpcService { get; }

        public event System.Action OnDisconnect;

        public EmpowerLiveApp(
            ITextMessageCommunication communication, StatusProvider statusProvider, bool isMainConnection, bool isWeb)
        {
            _statusProvider = statusProvider;
            IsMainConnection = isMainConnection;

            _incomingContractLogic = new EmpowerIncomingContractLogic(statusProvider);

            // Main and secondary connections share the status provider but get their own RPC
            // service, told whether they are main.
            JsonRpcService = new EmpowerRpcService(statusProvider, _incomingContractLogic, isMainConnection, isWeb);

            _jsonRpc = JsonRpcFactory.CreateJsonRpc(communication, "EmpowerRpc", JsonRpcService);

            // Subscribed before Start, so a disconnect during listening is always reported.
            _jsonRpc.Disconnected += JsonRpcOnDisconnected;

            var contractSender = new EmpowerContractSender(_jsonRpc);
            _outgoingContractLogic = new EmpowerOutgoingContractLogic(statusProvider, contractSender);
            
        }

        private void JsonRpcOnDisconnected(object sender, JsonRpcDisconnectedEventArgs args)
        {
            // Stream errors and local disposal are expected ends of a connection and are not
            // logged as failures; OnDisconnect is raised in every case.
            if (args != null &&
                args.Reason != DisconnectedReason.StreamError &&
                args.Reason != DisconnectedReason.LocallyDisposed)
            {
                Log.Warn($"UI JSON-RPC connection has failed: '{args.Description}' ('{args.Reason}')");
            }

            OnDisconnect?.Invoke();
        }

        public void Start()
        {
            _jsonRpc.StartListening();
        }

        public void Shutdown()
        {
            _statusProvider.Shutdown();
        }

        /// <summary>
        /// Disposing the JsonRpc raises Disconnected with LocallyDisposed, so OnDisconnect can fire
        /// again from inside Dispose.
        /// </summary>
        public void Dispose()
        {
            _incomingContractLogic.Dispose();
            _outgoingContractLogic.Dispose();
            _jsonRpc.Dispose();
        }
    }
}
