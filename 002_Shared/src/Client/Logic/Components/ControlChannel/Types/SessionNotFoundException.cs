using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Exception indicating that not a single session has been found.
    /// </summary>
    public class SessionNotFoundException : Exception
    {
        /// <summary>
        /// The exception carries no message and no inner exception; the type alone conveys the
        /// failure.
        /// </summary>
        public SessionNotFoundException()
        {
        }
    }
}
