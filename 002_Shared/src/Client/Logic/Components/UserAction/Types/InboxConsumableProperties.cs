namespace Shared.Client.Logic.Components.UserAction.Types
{
    /// <summary>
    /// Inbox entries cannot be dismissed by the user, unlike the base default may allow.
    /// </summary>
    public class InboxConsumableProperties : ConsumableProperties
    {
        public InboxConsumableProperties()
        {
            Dismissible = false;
        }
    }
}
