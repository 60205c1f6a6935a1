namespace Shared.Client.Logic.Components.UserAction.Interfaces
{
    /// <summary>
    /// Marks what the user-action handlers consume; each handler picks the types it owns.
    /// </summary>
    public interface IConsumable
    {
    }
}
