using Shared.Base.Types;

namespace Shared.DeviceNetwork
{
    /// <summary>
    /// Watches every adapter; a platform may pass a filter that knows its virtual adapters.
    /// </summary>
    public class DefaultAdapterFilter : IAdapterFilter
    {
        public TimePassed NetworkCheckFrequency => 5.0;

        public bool Exclude(string lowerCaseAdapterDescription) => false;
    }
}
