using System;

namespace Shared.Client.Logic.Exceptions
{
    /// <summary>
    /// Carries no message; the type alone signals the condition.
    /// </summary>
    public class NoEntitlementException : Exception
    {
        public NoEntitlementException()
        {
        }
    }
}
