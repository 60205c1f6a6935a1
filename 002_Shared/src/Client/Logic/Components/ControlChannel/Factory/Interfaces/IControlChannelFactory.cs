using Shared.Client.Logic.Components.Gateway.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces
{
    /// <summary>
    /// Creates control channel clients, one for each gateway logic.
    /// </summary>
    public interface IControlChannelFactory
    {
        ControlChannel.Interfaces.IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic);

        /// <summary>
        /// Releases what the factory holds on to.
        /// </summary>
        void CleanUp();
    }
}
