using Shared.Client.Logic.Components.ClientApps;

namespace Shared.Client.Logic.Components.Gateway.Interfaces
{
    /// <summary>
    /// Creates the connection logic for one gateway of one site.
    /// </summary>
    public interface IGatewayLogicFactory
    {
        /// <summary>
        /// `debugName` is only a label; the logic is identified by the site and gateway ids.
        /// </summary>
        IGatewayLogic CreateGatewayLogic(string siteId, string gatewayId, string debugName, ClientAppSource clientAppSource);
    }
}
