using System;

namespace Shared.Client.Logic.Exceptions
{
    /// <summary>
    /// Carries only a message; it has no inner exception.
    /// </summary>
    public class OidcException : Exception
    {
        public OidcException(string message) : base(message)
        {
        }
    }
}
