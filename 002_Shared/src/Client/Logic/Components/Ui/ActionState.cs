namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// The life cycle of an action; Cancelled and Done are end states.
    /// </summary>
    public enum ActionState
    {
        WaitingForUserInput,
        UserInputReceived,
        Cancelled,
        Done
    }

    public delegate void OnActivateDelegate();

    public delegate void OnDeactivateDelegate();

    public delegate void OnUserInputDelegate();

    public delegate void OnCancelDelegate();

    /// <summary>
    /// Passes the state the action has just entered.
    /// </summary>
    public delegate void OnStateChangeDelegate(ActionState state);

    public delegate void ProcessingDoneDelegate();
}
