using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types
{
    public class MotdConsumable : IConsumable
    {
        public MotdConsumable(string message)
        {
            Message = message;
        }

        /// <summary>
        /// The message of the day found after login is always shown full screen; the plain
        /// constructor leaves ShowFullscreen false.
        /// </summary>
        public static MotdConsumable GetFullScreen(string message)
        {
            return new MotdConsumable(message) { ShowFullscreen = true };
        }

        public string Message { get; }

        public bool ShowFullscreen { get; private set; }
    }
}
