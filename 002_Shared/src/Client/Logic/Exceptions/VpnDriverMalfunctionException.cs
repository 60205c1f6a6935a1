using System;

namespace Shared.Client.Logic.Exceptions
{
    /// <summary>
    /// Carries only a message; it has no inner exception.
    /// </summary>
    public class VpnDriverMalfunctionException : Exception
    {
        public VpnDriverMalfunctionException(string message) : base(message)
        {

        }
    }
}
