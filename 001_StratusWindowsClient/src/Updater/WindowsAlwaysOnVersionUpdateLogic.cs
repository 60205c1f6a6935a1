using System;
using System.Diagnostics;
using System.Linq;
using Shared.Debug;
using Stratus.WindowsClient.Options;
using WindowsShared.CommandLine;

namespace Stratus.WindowsClient.Updater
{
    public class WindowsAlwaysOnVersionUpdateLogic : WindowsServiceVersionUpdateLogic
    {
        private const string InstallerArgs = "/S /O /X";

        private bool _installReady = true;

        public WindowsAlwaysOnVersionUpdateLogic() : base(InstallerArgs)
        {
        }

        /// <summary>
        /// Only one update can be in flight: the flag is cleared here and set again by the error or
        /// success callbacks.
        /// </summary>
        protected override bool CanTriggerUpdate()
        {
            if (!_installReady)
            {
                return false;
            }
            // The update is skipped while the user client process runs, presumably because the
            // installer would replace files it has open.
            var processRunning = Process.GetProcesses().Any(p => p.ProcessName.Equals(@"Evsatix SDP", StringComparison.OrdinalIgnoreCase));

            if (processRunning)
            {
                Log.Info(@"User Client is running. Skipping auto-update until the next token renewal.");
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
