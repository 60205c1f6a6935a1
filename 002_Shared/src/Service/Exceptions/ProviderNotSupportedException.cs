using System;

namespace Shared.Service.Exceptions
{
    /// <summary>
    /// The UI handler catches this type during automatic sign-in and reports its message as the
    /// last error.
    /// </summary>
    public class ProviderNotSupportedException : Exception
    {
        public ProviderNotSupportedException(string message) : base(message) { }
    }
}
