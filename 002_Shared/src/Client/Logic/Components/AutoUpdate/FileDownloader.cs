using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using Shared.Debug;
using Shared.Utility.Version;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    /// <summary>
    /// Downloads one file at a time into the destination path and reports the result through
    /// events. A Download call made while another is running is dropped; nothing keeps it for
    /// later.
    /// </summary>
    public class FileDownloader
    {
        private readonly string _downloadDestinationPath;

        /// <summary>
        /// A single client is shared by every instance. Its settings are fixed in the static
        /// constructor because HttpClient rejects changes after its first request.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();
        private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(15);
        private bool _downloading;
        protected bool UsesTemporaryDirs;

        static FileDownloader()
        {
            // Limits buffered response content to 450,000,000 bytes, about 429 MiB.
            Client.MaxResponseContentBufferSize = 450000000;
            Client.Timeout = Timeout;
            var productInfoHeaderValue = new ProductInfoHeaderValue(new ProductHeaderValue("EvsatixClient", ApplicationVersion.Current()?.Version));
            Client.DefaultRequestHeaders.UserAgent.Add(productInfoHeaderValue);
        }

        public FileDownloader(string downloadDestinationPath)
        {
            _downloadDestinationPath = downloadDestinationPath;
        }

        public event FileDownloadCompleted? OnDownloadCompleted;
        public event FileDownloadErrored? OnDownloadErrored;

        public virtual void SetFolderPermission(string path)
        {
            // default does nothing
        }

        protected virtual void DownloadFile(string url, string filePath)
        {
            // Download returns before the file exists. Failures inside DownloadFileAsync are
            // reported only through OnDownloadErrored.
            Task.Run(() => DownloadFileAsync(url, filePath));
        }

        protected virtual async Task DownloadFileAsync(string url, string filePath)
        {
            string? previousFilePath = null;
            try
            {
                if (File.Exists(filePath))
                {
                    // This is only a scenario when there is an interrupted or cancelled update in progress
                    Log.Info("Same update file exists. Backing it up in case the new download fails.");
                    previousFilePath = filePath + "_backup";
                    File.Move(filePath, previousFilePath);
                }

                // Reading headers first lets the body stream to disk instead of being held in
                // memory.
                using (var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception($"Download failed with status code '{(int)response.StatusCode} {response.StatusCode}'.");
                    }

                    await using (var fs = new FileStream(filePath, FileMode.Create))
                    {
                        // With ResponseHeadersRead, Client.Timeout stops at the headers, so the
                        // body copy gets its own 15-minute limit.
                        await response.Content.CopyToAsync(fs).WithTimeout(Timeout);
                    }
                }

                // The SHA-256 is only logged; nothing in this class compares it.
                var fileSize = new FileInfo(filePath).Length;
                await using (var fs = new FileStream(filePath, FileMode.Open))
                {
                    await using (var bs = new BufferedStream(fs))
                    {
                        using var sha256 = new SHA256Managed();
                        var hash = sha256.ComputeHash(bs);

                        var stringBuilder = new StringBuilder(2 * hash.Length);
                        foreach (var b in hash)
                        {
                            stringBuilder.AppendFormat("{0:x2}", b);
                        }

                        Log.Info($"Download completed, file is in '{filePath}'. filesize: {fileSize} sha256: {stringBuilder}");
                    }
                }

                // Completion is raised before the backup is deleted. If a handler throws, the
                // catch removes the new file and restores the backup. The downloading flag is
                // still set during the handler, so a Download call made from it is dropped.
                OnDownloadCompleted?.Invoke(filePath);

                if (previousFilePath != null)
                {
                    File.Delete(previousFilePath);
                }
            }
            catch (Exception e)
            {
                // Cleared before the error event so that an error handler can start a new
                // download.
                _downloading = false;
                Log.Error($"Error during file download. {e}");
                try
                {
                    File.Delete(filePath);
                    if (previousFilePath != null)
                    {
                        File.Move(previousFilePath, filePath);
                    }
                    else if (UsesTemporaryDirs)
                    {
                        // The delete is non-recursive, so only an empty temporary directory is
                        // removed. A non-empty one throws and is logged below.
                        Directory.Delete(_downloadDestinationPath, recursive: false);
                    }
                }
                catch (Exception ex)
                {
                    //we are here probably becasue another client dir trying to be deleted (with other submodules that are using shared download dir), let it be
                    Log.Warn($"Failed to delete failed download in {filePath}. {ex.Message}");
                }

                OnDownloadErrored?.Invoke(e);
            }

            _downloading = false;
        }

        public void Download(string url)
        {
            if (_downloading)
            {
                Log.Warn("New url is queued while download in progress.");
                return;
            }

            _downloading = true;
            var dirPath = _downloadDestinationPath;

            var dirInfo = Directory.GetParent(dirPath);
            if (dirInfo == null)
            {
                Log.Error("Failed to get parent directory for download path: " + dirPath);
                _downloading = false;
                return;
            }

            // Only the parent of the destination path is created here; SetFolderPermission then
            // applies to that new folder.
            if (!dirInfo.Exists)
            {
                dirInfo.Create();
                SetFolderPermission(dirInfo.FullName);
            }

            // The file name comes from the URL path with the query ignored. For example, a path
            // ending in /pkg/setup.msi?x=1 gives "setup.msi".
            string filename = Path.GetFileName(new Uri(url).LocalPath);
            if (string.IsNullOrWhiteSpace(filename))
            {
                Log.Error("Download url doesn't contain a filename: '" + url + "'");
                _downloading = false;
                return;
            }

            var filePath = Path.Combine(dirPath, filename);

            Log.Info("Starting package download to '" + filePath + "' from '" + url + "'.");
            DownloadFile(url, filePath);
        }
    }
}
