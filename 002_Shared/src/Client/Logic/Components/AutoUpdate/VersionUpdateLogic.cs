using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using System;
using System.IO;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    /// <summary>
    /// Base update flow: download the installer, verify it, then prepare it through the overridable
    /// hooks, reporting each state through UpdateStateChanged.
    /// </summary>
    public abstract class VersionUpdateLogic : IVersionUpdateLogic
    {
        protected readonly ISettingsManager SettingsManager;
        private readonly FileDownloader _fileDownloader;
        protected readonly string InstallerDownloadTempPath;

        public event UpdateStateChangedDelegate UpdateStateChanged;

        protected VersionUpdateLogic(ISettingsManager settingsManager, string installerDownloadTempPath)
            : this(settingsManager, installerDownloadTempPath, new FileDownloader(installerDownloadTempPath))
        {
        }

        protected VersionUpdateLogic(ISettingsManager settingsManager, string installerDownloadTempPath, FileDownloader fileDownloader)
        {
            InstallerDownloadTempPath = installerDownloadTempPath;
            SettingsManager = settingsManager;
            _fileDownloader = fileDownloader;
            // The handlers run on the downloader's background task, so UpdateStateChanged
            // listeners may be called off the thread that started the update.
            _fileDownloader.OnDownloadCompleted += HandleOnDownloadCompleted;
            _fileDownloader.OnDownloadErrored += HandleOnDownloadError;
        }

        public bool TriggerVersionUpdate(string url)
        {
            if (!OnTriggerUpdate(url))
            {
                return false;
            }
            // Downloading is raised even when the downloader drops the request because a download
            // is already running.
            UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Downloading));
            _fileDownloader.Download(url);
            return true;
        }

        private void HandleOnDownloadCompleted(string filePath)
        {
            // A file that fails verification is deleted. A missing directory is ignored, but other
            // delete errors go back to the downloader, which treats them as a download error.
            if (!VerifyInstaller(filePath))
            {
                Log.Warn($"Installer was downloaded but not verified");
                try
                {
                    File.Delete(filePath);
                }
                catch (DirectoryNotFoundException)
                {
                }

                UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Error));
                return;
            }

            Log.Info("Package download finished to '" + filePath + "'");
            try
            {
                OnDownloadComplete(filePath);
            }
            catch (Exception exception)
            {
                HandleOnDownloadError(exception);
                return;
            }

            // The pending flag is set only after both verification and OnDownloadComplete have
            // succeeded.
            SettingsManager.HasPendingVersionUpdate = true;

            UpdateStateChanged?.Invoke(new UpdateClientResult(StartUpdating, null));
        }

        protected virtual bool OnTriggerUpdate(string url)
        {
            return true;
        }

        protected virtual void OnDownloadComplete(string filePath)
        {
        }

        protected virtual bool VerifyInstaller(string filePath)
        {
            return true;
        }

        private void HandleOnDownloadError(Exception exception)
        {
            UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Error));
        }

        public bool HasPendingVersionUpdate()
        {
            return SettingsManager.HasPendingVersionUpdate;
        }

        public abstract bool StartUpdating(out ErrorMessage errorMessage);
    }
}
