using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

#nullable enable

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// One-time-code prompt. Its RemedyProperties carries the provider id parsed as a GUID. GroupId
    /// is null when the prompt arrived on its own.
    /// </summary>
    public class RemedyOtp : IRemedyControlChannelAction
    {
        public ControlChannelType Type => ControlChannelType.Otp;

        public string Message { get; }
        public RemedyProperties RemedyProperties { get; }
        public string? GroupId { get; }
        public string ActionIdentifier { get; }

        /// <summary>
        /// The group id defaults to null for a prompt sent on its own.
        /// </summary>
        public RemedyOtp(string message, RemedyProperties remedyProperties, string actionIdentifier, string? groupId = null)
        {
            ActionIdentifier = actionIdentifier;
            RemedyProperties = remedyProperties;
            Message = message;
            GroupId = groupId;
        }

        public override string ToString()
        {
            // Only the message and properties are logged; the action id and group id are left out.
            return $"[RemedyOtp: Message '{Message}', RemedyProperties '{RemedyProperties}']";
        }
    }
}
