using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// An action shown to the user; its flags control how the UI displays it.
    /// </summary>
    public interface IUserAction : IAction
    {
        bool Prioritized { get; }
        string Type { get; }
        /// <summary>
        /// The Id is the key used by GetUserActionFromId and by the session commands.
        /// </summary>
        string Id { get; set; }
        bool Processing { get; set; }
        bool Initializing { get; set; }
        bool ShowSuccessfulCheck { get; set; }
        string Message { get; }
        string Source { get; set; }
        bool ShowFullscreen { get; set; }
        /// <summary>
        /// Set when this client cannot complete the action.
        /// </summary>
        bool NotSupported { get; set; }
        bool Dismissable { get; set; }
    }
}
