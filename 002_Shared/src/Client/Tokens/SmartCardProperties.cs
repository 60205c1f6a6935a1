namespace Shared.Client.Tokens
{
    /// <summary>
    /// Describes how a smart card handles its PIN.
    /// </summary>
    public struct SmartCardProperties
    {
        public bool PinRequired;
        /// <summary>
        /// True when the PIN is entered on the hardware itself.
        /// </summary>
        public bool HardwarePin;
    }
}
