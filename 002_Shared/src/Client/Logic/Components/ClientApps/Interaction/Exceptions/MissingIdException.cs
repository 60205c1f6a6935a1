using System;

namespace Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions
{
    /// <summary>
    /// Signals that no stored client app matches an ID.
    /// </summary>
    public class MissingIdException : Exception
    {
        public MissingIdException(string message) : base(message)
        {
        }
    }
}
