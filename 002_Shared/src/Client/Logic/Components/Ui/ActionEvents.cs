namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// Asks for the current state to be published.
    /// </summary>
    public delegate void SendCurrentStateDelegate();
}
