using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.DeviceClaims.Interfaces
{
    /// <summary>
    /// Checks, stores and runs device scripts named by the server.
    /// </summary>
    public interface IDeviceScriptHandler
    {

        /// <summary>
        ///  checks local scripts from the device
        /// </summary>
        /// <param name="scriptChecksums"></param>
        /// <param name="scriptsAlreadyExist"></param>
        /// <returns>scripts which should be downloaded (missing or wrong checksum)</returns>
        public Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums, out Dictionary<string, string> scriptsAlreadyExist);

        public Task SaveScriptsAsync(Task<List<DeviceScriptFileContract>> downloadTask);

        /// <summary>
        /// Receives the task from script preparation and must wait on it before running; timeout is
        /// in milliseconds.
        /// </summary>
        public Task<string> RunDeviceScriptAsync(Task<string> scriptDownloadTask, string args, int timeout);

        /// <summary>
        /// Called after every update attempt, including failed ones; the default does nothing.
        /// </summary>
        public void CleanUp()
        {
           // just implement it if required
        }
    }
}
