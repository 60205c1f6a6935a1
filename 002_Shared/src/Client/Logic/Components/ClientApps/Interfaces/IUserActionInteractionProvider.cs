using System.Collections.Generic;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ClientApps.Interfaces
{
    /// <summary>
    /// Turns consumables into user-facing interactions and reports back through a listener when the
    /// user is done.
    /// </summary>
    public interface IUserActionInteractionProvider
    {
        void CreateUserInteraction(IConsumable userActionConsumable, IUserActionEndListener userActionListener, ConsumableProperties props);
        /// <summary>
        /// Batch form of CreateUserInteraction: one listener and one set of properties are shared
        /// by every consumable.
        /// </summary>
        void CreateMultipleUserInteractions(IEnumerable<IConsumable> userActionConsumable, IUserActionEndListener userActionListener, ConsumableProperties props);
        /// <summary>
        /// The "Try" prefix means it may find nothing to remove.
        /// </summary>
        void TryRemoveExisting();
    }

    /// <summary>
    /// Callback through which an interaction created above reports that it has finished.
    /// </summary>
    public interface IUserActionEndListener
    {
        void UserActionFinished();
    }
}
