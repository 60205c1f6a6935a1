using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel.Factory
{
    /// <summary>
    /// Builds the control channel of one gateway: a JSON-RPC connection over the site's text
    /// channel, whose incoming notifications go to a receiver for this site.
    /// </summary>
    public class ControlChannelFactory : IControlChannelFactory
    {
        private readonly int _apiVersion;
        private readonly string _siteId;
        private readonly string _gatewayName;
        private readonly string _debugName;
        private readonly ITextMessageCommunicationFactory _communicationFactory;
        private readonly IRemedyConsumer _remedyConsumer;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly ClientAppSource _clientAppSource;

        private ControlChannelStatusProvider _statusProvider;

        public ControlChannelFactory(int apiVersion, string siteId, string gatewayName, string debugName,
            ITextMessageCommunicationFactory communicationFactory, IRemedyConsumer remedyConsumer,
            ISiteStatusProvider siteStatusProvider, ITokenProvider tokenProvider, ClientAppSource clientAppSource)
        {
            _apiVersion = apiVersion;
            _siteId = siteId;
            _gatewayName = gatewayName;
            _debugName = debugName;
            _communicationFactory = communicationFactory;
            _remedyConsumer = remedyConsumer;
            _siteStatusProvider = siteStatusProvider;
            _tokenProvider = tokenProvider;
            _clientAppSource = clientAppSource;
        }

        public IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic)
        {
            CleanUp();
            Log.Debug(_debugName.CreateCallerLog($"Opening control channel to '{_gatewayName}'."));

            var receiver = new ControlChannelReceiver(_siteId, _debugName, _remedyConsumer, _tokenProvider, _clientAppSource);
            var communication = _communicationFactory.CreateTextMessageCommunication(_siteId);
            var rpc = JsonRpcFactory.CreateJsonRpc(communication, _debugName, new ControlChannelClientRpcService(receiver));
            var client = new ControlChannelClient(rpc, _apiVersion, _debugName);
            _statusProvider = new ControlChannelStatusProvider(_siteId, _gatewayName, _debugName, gatewayLogic, client, _siteStatusProvider);
            rpc.StartListening();
            return client;
        }

        public void CleanUp()
        {
            _statusProvider?.Dispose();
            _statusProvider = null;
        }
    }
}
