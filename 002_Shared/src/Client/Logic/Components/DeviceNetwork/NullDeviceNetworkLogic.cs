namespace Shared.Client.Logic.Components.DeviceNetwork
{
    /// <summary>
    /// Its events are never raised; only the interface's empty method bodies are used.
    /// </summary>
    public class NullDeviceNetworkLogic : IDeviceNetworkLogic
    {
        public event Suspend OnSuspend;
        public event Resume OnResume;
        public event IpAddressChange OnIpAddressChange;
    }
}
