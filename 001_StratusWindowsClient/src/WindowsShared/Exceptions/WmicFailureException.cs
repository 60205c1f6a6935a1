using System;

namespace Stratus.WindowsClient.WindowsShared.Exceptions
{
    /// <summary>
    /// Signals that the management-tool query failed, so callers can tell that failure apart from
    /// other errors.
    /// </summary>
    public class WmicFailureException : ApplicationException
    {
        public WmicFailureException(string message) : base(message) {}
    }
}
