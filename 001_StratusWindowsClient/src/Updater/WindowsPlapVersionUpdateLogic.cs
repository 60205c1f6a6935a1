using WindowsShared.CommandLine;

namespace Stratus.WindowsClient.Updater
{
    public class WindowsPlapVersionUpdateLogic : WindowsServiceVersionUpdateLogic
    {
        private const string InstallerArgs = "/S /L /X";

        private bool _waitingForReboot;

        public WindowsPlapVersionUpdateLogic() : base(InstallerArgs)
        {
        }

        /// <summary>
        /// After one successful update, no further update runs until the process restarts. An error
        /// leaves updates allowed.
        /// </summary>
        protected override bool CanTriggerUpdate()
        {
            return !_waitingForReboot;
        }

        protected override void OnUpdateError()
        {
        }

        protected override void OnUpdateSuccessfullyFinished()
        {
            _waitingForReboot = true;
        }
    }
}
