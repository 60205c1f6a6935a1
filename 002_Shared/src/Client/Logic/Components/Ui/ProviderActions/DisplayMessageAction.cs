namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Plain message shown to the user; the source field is left null.
    /// </summary>
    public class DisplayMessageAction : UserAction
    {
        public DisplayMessageAction(string id, string message, string groupId) : base(id, message, null, groupId)
        {
        }

        public override string ToString()
        {
            return "Message: " + Message;
        }

        public override string Type => "displayMessage";
    }
}
