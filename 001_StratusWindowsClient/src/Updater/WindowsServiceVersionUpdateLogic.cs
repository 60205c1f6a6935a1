using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Windows.Shared.Resources;
using Windows.Shared.Updater;

namespace Stratus.WindowsClient.Updater
{
    /// <summary>
    /// Update logic of the service modes. A service has no user to ask, so a downloaded installer
    /// that passes verification is run silently at once, with the installer arguments of the mode.
    /// The subclasses decide when an update may start and hear how it ended.
    /// </summary>
    public abstract class WindowsServiceVersionUpdateLogic : IVersionUpdateLogic
    {
        private readonly string _installerArgs;
        private readonly FileDownloader _fileDownloader;
        private string _installerPath;

        public event UpdateStateChangedDelegate UpdateStateChanged;

        protected WindowsServiceVersionUpdateLogic(string installerArgs)
        {
            _installerArgs = installerArgs;
            // The trailing separator makes FileDownloader create the folder itself.
            _fileDownloader = new FileDownloader(Path.Combine(ProgramPaths.GetProgramDataPath("Evsatix"), "Update") + Path.DirectorySeparatorChar);
            _fileDownloader.OnDownloadCompleted += HandleDownloadCompleted;
            _fileDownloader.OnDownloadErrored += e => Fail($"Download of the installer failed: '{e.Message}'");
        }

        protected abstract bool CanTriggerUpdate();

        protected abstract void OnUpdateError();

        protected abstract void OnUpdateSuccessfullyFinished();

        public bool TriggerVersionUpdate(string url)
        {
            if (!CanTriggerUpdate())
            {
                Log.Debug($"Update from '{url}' not triggered");
                return false;
            }

            UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Downloading));
            _fileDownloader.Download(url);
            return true;
        }

        public bool HasPendingVersionUpdate() => _installerPath != null;

        public bool StartUpdating(out ErrorMessage errorMessage)
        {
            errorMessage = null;
            var installer = _installerPath;
            _installerPath = null;
            if (installer == null)
            {
                errorMessage = new ErrorMessage("No verified installer to run");
                return false;
            }

            try
            {
                Log.Info($"Running installer '{installer}' with '{_installerArgs}'");
                var process = Process.Start(new ProcessStartInfo(installer, _installerArgs) { UseShellExecute = false, CreateNoWindow = true });
                Task.Run(() => WaitForInstaller(process));
                return true;
            }
            catch (Exception e)
            {
                errorMessage = new ErrorMessage(e.Message);
                Fail($"Could not start installer: '{e.Message}'");
                return false;
            }
        }

        private void WaitForInstaller(Process process)
        {
            using (process)
            {
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    Fail($"Installer exited with code {process.ExitCode}");
                    return;
                }
            }

            Log.Info("Installer finished");
            OnUpdateSuccessfullyFinished();
        }

        private void HandleDownloadCompleted(string filePath)
        {
            if (!Verification.VerifyCert(filePath))
            {
                File.Delete(filePath);
                Fail($"Installer '{filePath}' was downloaded but not verified");
                return;
            }

            _installerPath = filePath;
            StartUpdating(out _);
        }

        private void Fail(string message)
        {
            Log.Warn(message);
            OnUpdateError();
            UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Error));
        }
    }
}
