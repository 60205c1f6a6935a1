using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// A remedy from the control channel; it goes to the user-action handlers as a consumable.
    /// </summary>
    public interface IRemedyControlChannelAction : IControlChannelAction, IConsumable
    {
    }
}
