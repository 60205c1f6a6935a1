using System;
using System.IO;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Stratus.WindowsClient.SettingsManagement;
using Windows.Shared.Updater;

namespace Stratus.WindowsClient.Updater
{
    /// <summary>
    /// Downloads a new installer, checks its signature and hands it to the updater service, which
    /// runs it with the rights the user lacks.
    /// </summary>
    public class WindowsVersionUpdateLogic : VersionUpdateLogic
    {
        private readonly SettingsManager _settingsManager;

        public WindowsVersionUpdateLogic(SettingsManager settingsManager, string installerDownloadTempPath)
            : base(settingsManager, installerDownloadTempPath)
        {
            _settingsManager = settingsManager;
        }

        protected override bool VerifyInstaller(string filePath)
        {
            return Verification.VerifyCert(filePath);
        }

        protected override void OnDownloadComplete(string filePath)
        {
            _settingsManager.UpdateExecutableName = filePath;
        }

        public override bool StartUpdating(out ErrorMessage errorMessage)
        {
            var installer = _settingsManager.UpdateExecutableName;
            errorMessage = null;
            if (string.IsNullOrEmpty(installer) || !File.Exists(installer))
            {
                Log.Warn($"Installer '{installer}' not found.");
                _settingsManager.HasPendingVersionUpdate = false;
                errorMessage = new ErrorMessage("The downloaded update was not found.");
                return false;
            }

            try
            {
                using var updaterClient = new UpdaterClient();
                updaterClient.Start();
                if (updaterClient.TryUpdate(installer))
                {
                    Log.Info($"Updater service runs '{installer}'.");
                    _settingsManager.HasPendingVersionUpdate = false;
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Error($"Failed to reach the updater service: '{e.Message}'");
            }

            errorMessage = new ErrorMessage("The update could not be started.");
            return false;
        }
    }
}
