namespace Stratus.WindowsClient.Updater
{
    public class WindowsHeadlessVersionUpdateLogic : WindowsServiceVersionUpdateLogic
    {
        private const string InstallerArgs = "/S /E /X";

        private bool _installReady = true;

        public WindowsHeadlessVersionUpdateLogic() : base(InstallerArgs)
        {
        }

        /// <summary>
        /// Only one update at a time: the flag is set again by either callback.
        /// </summary>
        protected override bool CanTriggerUpdate()
        {
            if (!_installReady)
            {
                return false;
            }

            _installReady = false;
            return true;
        }

        protected override void OnUpdateError()
        {
            _installReady = true;
        }

        protected override void OnUpdateSuccessfullyFinished()
        {
            _installReady = true;
        }
    }
}
