/*
 * Defines an exception type that carries a message and the exception that caused it.
 */
using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class UntrustedClaimsTokenInvalidException : System.Exception
    {
        /// <summary>
        /// Passes both arguments straight to the base Exception constructor.
        /// </summary>
        public UntrustedClaimsTokenInvalidException (string message, Exception innerException) : base(message, innerException) { }
    }
}
