using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

#nullable enable

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Password prompt. Its Type is RenewPassword. GroupId is set only when the prompt arrived
    /// inside a group of alternative actions.
    /// </summary>
    public class RemedyEnterPassword : IRemedyControlChannelAction
    {
        public ControlChannelType Type => ControlChannelType.RenewPassword;
        
        public string Message { get; }

        public RemedyProperties RemedyProperties { get; }

        public string ActionIdentifier { get; }

        public string? GroupId { get; }

        /// <summary>
        /// The group id defaults to null for a prompt sent on its own.
        /// </summary>
        public RemedyEnterPassword(string message, RemedyProperties remedyProperties, string actionIdentifier, string? groupId = null)
        {
            Message = message;
            RemedyProperties = remedyProperties;
            ActionIdentifier = actionIdentifier;
            GroupId = groupId;
        }

        public override string ToString()
        {
            // Only the message and properties are logged; the action id and group id are left out.
            return $"[RemedyEnterPassword: Message '{Message}', RemedyProperties '{RemedyProperties}']";
        }
    }
}
