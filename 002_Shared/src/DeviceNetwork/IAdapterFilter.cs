using Shared.Base.Types;

namespace Shared.DeviceNetwork
{
    /// <summary>
    /// Chooses which network adapters count when the device's addresses are watched, and how often
    /// they are read.
    /// </summary>
    public interface IAdapterFilter
    {
        TimePassed NetworkCheckFrequency { get; }

        /// <summary>
        /// True when the adapter, given by its lower-cased description, is to be ignored.
        /// </summary>
        bool Exclude(string lowerCaseAdapterDescription);
    }
}
