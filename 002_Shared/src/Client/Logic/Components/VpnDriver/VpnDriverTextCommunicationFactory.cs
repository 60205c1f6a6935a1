using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// Gives each site's control channel its own text channel over the driver's shared control
    /// traffic.
    /// </summary>
    public class VpnDriverTextCommunicationFactory : ITextMessageCommunicationFactory
    {
        private readonly IVpnDriverControlChannelCommunication _vpnDriverCommunication;

        public VpnDriverTextCommunicationFactory(IVpnDriverControlChannelCommunication vpnDriverCommunication)
        {
            _vpnDriverCommunication = vpnDriverCommunication;
        }

        public ITextMessageCommunication CreateTextMessageCommunication(string id)
        {
            return new VpnDriverControlChannel(_vpnDriverCommunication, id);
        }
    }
}
