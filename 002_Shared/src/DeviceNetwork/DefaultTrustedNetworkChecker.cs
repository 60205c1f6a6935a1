namespace Shared.DeviceNetwork
{
    /// <summary>
    /// The adapter DNS-suffix check of Shared.TrustedNetwork, offered under the interface the
    /// device-network logic takes.
    /// </summary>
    public class DefaultTrustedNetworkChecker : TrustedNetwork.DefaultTrustedNetworkChecker, ITrustedNetworkChecker
    {
    }
}
