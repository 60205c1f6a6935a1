namespace Shared.Client.Logic
{
    /// <summary>
    /// Lifecycle hooks called when states are entered or left.
    /// </summary>
    public interface IStateLogic
    {
        void DiscardState(IInternalState discardState);
        void PrepareState(IInternalState newState);
    }
}
