namespace Shared.Client.Logic.Components.DeviceNetwork
{
    /// <summary>
    /// Raised when the device resumes.
    /// </summary>
    public delegate void Resume();
    /// <summary>
    /// Raised when the device suspends.
    /// </summary>
    public delegate void Suspend();
    /// <summary>
    /// Raised when the device's IP address changes.
    /// </summary>
    public delegate void IpAddressChange();
}
