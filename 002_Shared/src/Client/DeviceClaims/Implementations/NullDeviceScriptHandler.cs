using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.DeviceClaims.Implementations
{
    /// <inheritdoc />
    public class NullDeviceScriptHandler : IDeviceScriptHandler
    {
        /// <inheritdoc />
        public Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums, out Dictionary<string, string> scriptsAlreadyExist)
        {
            // Both dictionaries are empty, so callers neither download nor run anything.
            scriptsAlreadyExist = new Dictionary<string, string>();
            return new Dictionary<string, string>();
        }

        /// <inheritdoc />
        public Task SaveScriptsAsync(Task<List<DeviceScriptFileContract>> downloadTask)
        {
            // Already completed, so nothing is saved and nothing can fail.
            return Task.FromResult(true);
        }

        /// <inheritdoc />
        public Task<string> RunDeviceScriptAsync(Task<string> scriptDownloadTask, string args, int timeout)
        {
            // Empty output, unlike the real handler which returns null when nothing ran.
            return Task.FromResult("");
        }
    }
}
