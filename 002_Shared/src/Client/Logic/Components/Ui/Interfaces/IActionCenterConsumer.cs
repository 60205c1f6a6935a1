using System.Collections.Generic;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// A read-only view of the action center for consumers such as the UI.
    /// </summary>
    public interface IActionCenterConsumer
    {
        /// <summary>
        /// Raised when the list of pending actions changes; the handler reads the new list itself.
        /// </summary>
        event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
        event WeblinkActivatedDelegate OnSendSamlLink;
        event WeblinkActivatedDelegate OnSendWeblink;
        event SendCurrentStateDelegate OnSendCurrentState;

        AppShortcutStore AppShortcutStore { get; }
        
        //ReSharper disable once ReturnTypeCanBeEnumerable.Global
        List<IAction> GetPendingConsumerActions();
        /// <summary>
        /// Looks up a pending user action by its Id.
        /// </summary>
        IUserAction GetUserActionFromId(string id);
    }
}
