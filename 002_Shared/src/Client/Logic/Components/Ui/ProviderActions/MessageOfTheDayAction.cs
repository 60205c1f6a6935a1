namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Only one such message can exist, as its id is fixed.
    /// </summary>
    public class MessageOfTheDayAction : UserAction
    {
        public MessageOfTheDayAction(string message) : base(FixedId, message, null)
        {
        }

        public override string ToString()
        {
            return "Message: " + Message;
        }

        public override string Type => "messageOfTheDay";

        private const string FixedId = "message-of-the-day";
    }
}
