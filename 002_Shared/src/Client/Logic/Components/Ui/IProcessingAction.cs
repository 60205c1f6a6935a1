namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// An action with a processing phase that signals when it is done.
    /// </summary>
    public interface IProcessingAction
    {
        event ProcessingDoneDelegate OnProcessingDone;
        bool Processing { get; }
    }
}
