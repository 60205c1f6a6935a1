using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;

#nullable enable

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// A plain message shown to the user. GroupId is null unless the message arrived as part of a
    /// group of alternative actions.
    /// </summary>
    public class RemedyDisplayMessage : IRemedyControlChannelAction
    {
        public string Message { get; }
        public string ActionIdentifier { get; }
        public string? GroupId { get; }
        public ControlChannelType Type => ControlChannelType.DisplayMessage;

        public RemedyDisplayMessage(string message, string actionIdentifier, string? groupId = null)
        {
            ActionIdentifier = actionIdentifier;
            Message = message;
            GroupId = groupId;
        }

        public override string ToString()
        {
            // Only the message is logged; the action id and group id are left out.
            return "[RemedyDisplayMessage: Message '" + Message + "']";
        }
    }
}
