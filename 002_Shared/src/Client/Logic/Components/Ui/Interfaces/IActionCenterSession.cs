namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// The session side: commands coming from the UI, each addressed by the string id of an action.
    /// </summary>
    public interface IActionCenterSession : IActionCenterConsumer
    {
        void AppTriggered(string id);
        void AppCancelled(string id);
        void ActivateAction(string id);
        void DeactivateAction(string id);
        /// <summary>
        /// Asks for the current state to be sent out through OnSendCurrentState.
        /// </summary>
        void SendCurrentState();
        void SendSamlLink(string url);
        void SendWeblink(string url);
    }
}
