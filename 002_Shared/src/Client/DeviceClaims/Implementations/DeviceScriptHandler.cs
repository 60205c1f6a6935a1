using Newtonsoft.Json;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Debug;
using Shared.Utility;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Client.DeviceClaims.Implementations
{
    /// <summary>
    /// This class is responsible for handling script downloaded from the ZTAA controller.
    /// It will save the scripts in a local directory, create the arguments needed for the script and executes it.
    /// It is very important that this class can handle wrong configurations and data from the controller, as well as failing scripts,
    /// without crashing or crashing the script execution.
    /// </summary>
    public class DeviceScriptHandler : IDeviceScriptHandler
    {
        /// <summary>
        /// Script folder comes from here on every call, so a change to ScriptsPath takes effect on
        /// the next check or save.
        /// </summary>
        private readonly ISettingsManager _settingsManager;
        private readonly Dictionary<string, ScriptExtensionHandler> _extensionHandlers;
        /// <summary>
        /// Open read streams that keep verified scripts from being replaced or removed until
        /// CleanUp disposes them.
        /// </summary>
        private readonly List<FileStream> _lockedFiles = new List<FileStream>();

        public DeviceScriptHandler(ISettingsManager settingsManager, List<ScriptExtensionHandler> extensionHandlers = null)
        {
            _settingsManager = settingsManager;
            _extensionHandlers = new Dictionary<string, ScriptExtensionHandler>();

            foreach (var handler in extensionHandlers ?? new List<ScriptExtensionHandler>())
            {
                // Dictionary.Add throws on a duplicate extension, so two handlers for the same
                // extension fail construction.
                _extensionHandlers.Add(handler.Extension, handler);
            }
        }

        /// <summary>
        /// This checks the checksum of the scripts, and only downloads the ones that are missing or have a different hash
        /// </summary>
        /// <param name="scriptChecksums"> A list of scripts with their checksum</param>
        /// <returns>The file path of the existing scripts and the list of all scripts that need to be downloaded</returns>
        public Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums, out Dictionary<string, string> scriptsAlreadyExist)
        {
            // Keyed by script Name, so two checksum entries with the same Name make Add throw and
            // abort the whole check.
            var scriptsToDownload = new Dictionary<string, string>();
            scriptsAlreadyExist = new Dictionary<string, string>();

            foreach (var scriptChecksum in scriptChecksums)
            {
                // Null means the file name escapes the scripts folder; such entries are left out
                // of both returned dictionaries.
                var filePath = GetScriptFilePath(scriptChecksum.Filename);
                if (filePath == null)
                {
                    Log.Warn($"Script file name '{scriptChecksum.Filename}' points outside the scripts folder. Skipping it.");
                    continue;
                }

                if (File.Exists(filePath))
                {
                    // We lock the file. To prevent removal from the device. If for some reason the remove fails, we will remove locked files
                    // on a startup. Because of this, we do not want to lock the file for a too long time, if that is the plan.
                    var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    // The stream stays open on a match so the verified file cannot be swapped
                    // before it runs.
                    _lockedFiles.Add(fileStream);

                    if (CalculateHashAndCompare(fileStream, scriptChecksum.ChecksumSha256))
                    {
                        // Script already exist and the checksum is identical - no need to re-download script
                        scriptsAlreadyExist.Add(scriptChecksum.Name, filePath);
                        continue;
                    }

                    // Checksum is invalid for the script. A different version might be available at the Controller, re-download the script
                    Log.Warn($"Checksum of local file '{scriptChecksum.Filename}' is invalid - trigger re-download");

                    // Unlock the file, it should allow for a later override of the file.
                    _lockedFiles.Remove(fileStream);
                    // Closed before the re-download so the later write to the same path is not
                    // blocked by our own read lock.
                    fileStream.Close();
                }

                // A missing file and a checksum mismatch both end here with the path the download
                // should be saved to.
                scriptsToDownload.Add(scriptChecksum.Name, filePath);
            }

            return scriptsToDownload;
        }

        /// <summary>
        /// Combines the file name with the scripts folder and returns null if the result lies outside that folder.
        /// </summary>
        private string GetScriptFilePath(string filename)
        {
            var scriptsPath = _settingsManager.ScriptsPath;
            var path = Path.Combine(scriptsPath, filename);
            // An empty ScriptsPath resolves against the current directory, so the check still has
            // a base folder to compare with.
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(scriptsPath) ? "." : scriptsPath);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                // The trailing separator keeps a sibling like "scripts2" from passing as inside
                // "scripts".
                basePath += Path.DirectorySeparatorChar;
            }

            // The combined path is returned, not the full one, but only after its full form is
            // proven to lie under the base folder.
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.Ordinal) ? path : null;
        }

        /// <summary>
        /// Compares the fileStream hash with a known script checksum
        /// </summary>
        private static bool CalculateHashAndCompare(FileStream fileStream, string scriptChecksum)
        {
            using (var sha256 = SHA256.Create())
            {
                // Parses the hex checksum two characters at a time, so "0aff" gives bytes 0x0A,
                // 0xFF; an odd-length string makes Substring throw.
                var scriptChecksumHash = Enumerable.Range(0, scriptChecksum.Length)
                    .Where(x => x % 2 == 0)
                    .Select(x => Convert.ToByte(scriptChecksum.Substring(x, 2), 16))
                    .ToArray();

                // Hashes from the stream's current position; the stream is freshly opened here, so
                // the whole file is hashed.
                return sha256.ComputeHash(fileStream).SequenceEqual(scriptChecksumHash);
            }
        }

        /// This saves the scripts to disk, so they can be executed. It is important to save them well, so they can execute in the same context as the controller intended.
        /// This means the scripts is being saved and run in the AppDirectory.
        public Task SaveScriptsAsync(Task<List<DeviceScriptFileContract>> downloadTask)
        {
            // Runs after the download finishes; a faulted download makes task.Result throw an
            // AggregateException, which is not caught below and faults the returned task.
            return downloadTask.ContinueWith((Task<List<DeviceScriptFileContract>> task) =>
            {
                try
                {
                    foreach (var file in task.Result ?? new List<DeviceScriptFileContract>())
                    {
                        var path = GetScriptFilePath(file.Filename);
                        if (path == null)
                        {
                            Log.Warn($"Device script '{file.Name}' has a file name outside the scripts folder. Skipping it.");
                            continue;
                        }

                        Log.Info($"Saving device script '{file.Name}' to '{path}'.");

                        // A plain file sitting where the scripts folder should be is removed so
                        // the folder can be created.
                        if (File.Exists(_settingsManager.ScriptsPath))
                        {
                            File.Delete(_settingsManager.ScriptsPath);
                        }
                        if (!Directory.Exists(_settingsManager.ScriptsPath))
                        {
                            Directory.CreateDirectory(_settingsManager.ScriptsPath);
                        }

                        /*
                         * We must close the file first, and allocate new resources, as WriteAllBytes locks the file throughout its life time,
                         * and allows for multiple opens inside the same application. This would cause our locked filestream to reference the wrong file,
                         * while being unable to recreate the filestream due to the locked resource.
                         */
                        File.WriteAllBytes(path, file.File);

                        // Permissions are set before the file is reopened, as the read lock below
                        // would not stop this call but later steps rely on it being done.
                        SetFilePermissions(path);

                        var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                        // The file is read back through the locking stream so what is checked is
                        // what will stay locked until CleanUp.
                        _lockedFiles.Add(fileStream);

                        if (fileStream.Length == file.File.Length) // basic size comparison - faster than comparing all bytes
                        {
                            var bytes = new byte[fileStream.Length];
                            // Assumes one Read fills the buffer; files above int.MaxValue bytes
                            // would overflow the cast.
                            fileStream.Read(bytes, 0, (int)fileStream.Length);

                            if (bytes.SequenceEqual(file.File))
                            {
                                // Content matches, so the stream stays open and in the locked
                                // list.
                                continue;
                            }
                        }

                        // This shouldn't happen, it just means the data is corrupted
                        Log.Warn($"Device script '{file.Name}' is tampered before execution. Skipping it.");
                        // Disposed before Delete, since the open stream would otherwise block
                        // removing the file.
                        fileStream.Dispose();
                        _lockedFiles.Remove(fileStream);
                        File.Delete(path);
                    }
                }
                catch (IOException e)
                {
                    Log.Warn("Error during saving scripts. " + e.Message);
                    // Rethrown so the returned task faults and the caller sees the failure.
                    throw; // so run can catch the exception
                }
                catch (SystemException e)
                {
                    Log.Warn("Error during saving scripts. " + e.Message);
                    throw; // so run can catch the exception
                }
            }, TaskScheduler.Default);
        }

        /// <summary>
        ///  This method sets the executable bit on UNIX systems (including Mac OS) for each downloaded script.
        /// </summary>
        protected virtual void SetFilePermissions(string filePath)
        {
        }

        /// This runs the deviceScript. The script will be executed with arguments supplied by the controller.
        /// All arguments from the controller must be parsed to a string, separated by a space.
        /// We run the scripts as the current user, for now at least.
        public Task<string> RunDeviceScriptAsync(Task<string> scriptDownloadTask, string args, int timeout)
        {
            // Note:   If the scripts fails, we should output a critical error in the log or similar, but the shuld not crash the connection (though that one is not established yet).
            //         We must use a try catch in here, because silent critical errors are not acceptable
            return scriptDownloadTask.ContinueWith(
                (a, b) =>
                {
                    try
                    {
                        // Result rethrows a failed download as AggregateException, handled by the
                        // first catch.
                        var filePath = scriptDownloadTask.Result;

                        if (!File.Exists(filePath))
                        {
                            Log.Warn($"Script file '{filePath}' doesn't exist.");
                            // Null, not an empty string, signals that nothing ran.
                            return null;
                        }

                        // Lowercased so ".PS1" and ".ps1" find the same handler.
                        var extension = Path.GetExtension(filePath)?.ToLower();
                        ProcessStartInfo startInfo = null;
                        if (extension != null && _extensionHandlers.ContainsKey(extension))
                        {
                            startInfo = _extensionHandlers[extension].CreateProcessInfo(filePath, args);
                        }

                        // With no matching handler startInfo stays null and the file path itself
                        // is run.
                        return ProcessExecution.RunProcessAndGetOutput(filePath, args, startInfo, timeout, useShellExecute: true);
                    }
                    catch (AggregateException e)
                    {
                        Log.Warn("Script download failed. Reason: " + e.InnerException?.Message);
                    }
                    catch (Exception e)
                    {
                        Log.Error("Unexpected error while running device script. " + e); // no need to catch errors, just log them
                    }

                    // Reached only after an exception was logged; callers get null rather than a
                    // faulted task.
                    return null;
                },
                CancellationToken.None,
                TaskScheduler.Default
            );
        }
        
        /// <summary>
        /// Releases every lock taken by CheckScripts and SaveScriptsAsync; call it once the scripts
        /// are no longer needed.
        /// </summary>
        public void CleanUp()
        {
            foreach (var file in _lockedFiles)
            {
                file.Dispose();
            }

            _lockedFiles.Clear();
        }
    }
}
