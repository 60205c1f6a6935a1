using Shared.Base.Types;

namespace Shared.Client.Logic.Components.DeviceNetwork
{
    /// <summary>
    /// Default bodies let an implementation omit the methods; calling them then does nothing.
    /// </summary>
    public interface IDeviceNetworkLogic
    {
        event Suspend OnSuspend;
        event Resume OnResume;
        event IpAddressChange OnIpAddressChange;
        
        void Initialize()
        {
        }

        void Process(Time currentTime)
        {
        }

        void ResetTimeout(int? addSeconds = null)
        {
        }
    }
}
