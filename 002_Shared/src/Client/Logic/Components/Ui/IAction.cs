using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// A unit of user interaction held in the action center.
    /// </summary>
    public interface IAction
    {
        /// <summary>
        /// Raised on any state change, with no arguments.
        /// </summary>
        event System.Action OnStateUpdated;
        event OnUserInputDelegate OnUserInput;
        event OnCancelDelegate OnCancel;

        ActionState State { get; }
        ErrorMessage ErrorMessage { get; set; }
        ErrorMessage LogoutErrorMessage { get; set; }

        void Activate();
        void Deactivate();
        void Submit();
        void Cancel();
        /// <summary>
        /// Puts the action into the Done state.
        /// </summary>
        void Finish();
        void WaitForUserInput();
        List<ErrorMessage> GetErrorMessages();
        /// <summary>
        /// Clears every message that GetErrorMessages returns.
        /// </summary>
        void RemoveErrorMessages();

        /// <summary>
        /// The groups this action belongs to.
        /// </summary>
        List<string> GroupIds { get; set; }
    }
}
