using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types
{
    public class PasswordWarningConsumable : IConsumable
    {
        /// <summary>
        /// Expires is kept as the server's string and not parsed.
        /// </summary>
        public PasswordWarningConsumable(string message, string expires)
        {
            Expires = expires;
            Message = message;
        }

        public string Message { get; }
        public string Expires { get; }
    }
}
