using System;

namespace Shared.Client.Logic.Exceptions
{
    /// <summary>
    /// Keeps the original failure as the inner exception.
    /// </summary>
    public class ApiVersionIncompatibleException : Exception
    {
        public ApiVersionIncompatibleException(string message, Exception e) : base(message, e) { }
    }
}
