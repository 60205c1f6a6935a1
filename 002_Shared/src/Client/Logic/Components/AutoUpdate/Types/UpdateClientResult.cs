namespace Shared.Client.Logic.Components.AutoUpdate.Types
{
    public class UpdateClientResult
    {
        public UpdateClientState State { get; }
        public StartUpdatingDelegate StartUpdateAction { get; }
        public string? UpdateLink { get; }

        /// <summary>
        /// Always produces the Complete state. The other constructor leaves both StartUpdateAction
        /// and UpdateLink null.
        /// </summary>
        public UpdateClientResult(StartUpdatingDelegate startUpdating, string updateLink)
        {
            State = UpdateClientState.Complete;
            StartUpdateAction = startUpdating;
            UpdateLink = updateLink;
        }

        public UpdateClientResult(UpdateClientState state)
        {
            State = state;
        }
    }
}
