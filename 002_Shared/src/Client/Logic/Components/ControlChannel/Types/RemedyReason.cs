using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

#nullable enable

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Prompt for a reason. Its RemedyProperties always uses Guid.Empty as the provider id, because
    /// reasons have no provider.
    /// </summary>
    public class RemedyReason : IRemedyControlChannelAction
    {
        public string Message { get; }
        public RemedyProperties RemedyProperties { get; }
        public string ActionIdentifier { get; }
        public string? GroupId { get; }

        /// <summary>
        /// The group id defaults to null for a prompt sent on its own.
        /// </summary>
        public RemedyReason(string message, RemedyProperties remedyProperties, string actionIdentifier, string? groupId = null)
        {
            Message = message;
            ActionIdentifier = actionIdentifier;
            RemedyProperties = remedyProperties;
            GroupId = groupId;
        }

        public ControlChannelType Type => ControlChannelType.Reason; 

        public override string ToString()
        {
            // Only the message and properties are logged; the action id and group id are left out.
            return $"[RemedyReason: Message '{Message}', RemedyProperties '{RemedyProperties}']";
        }
    }
}
