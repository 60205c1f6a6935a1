using System.Diagnostics;

namespace Shared.Client.DeviceClaims.Implementations
{
    /// <summary>
    /// The Extension is what the extension handler can handle, an example, could be where a .ps1 script file can be executed.
    /// It's <see cref="Extension"/> should be ".ps1", and the <see cref="CreateProcessInfo"/> should construct the
    /// <see cref="ProcessStartInfo"/> to execute a powershell script.
    /// </summary>
    public abstract class ScriptExtensionHandler
    {
        /// <summary>
        /// A string starting with '.' that documents which file extension the handler supports.
        /// </summary>
        public readonly string Extension;


        /// <summary>
        /// Create a new ProcessStartInfo object from a filePath and a list of arguments.
        /// </summary>
        /// <param name="filePath"> The scripts file path </param>
        /// <param name="args"> List of string arguments to use when running the script </param>
        /// <returns> ProcessStartInfo </returns>
        public abstract ProcessStartInfo CreateProcessInfo(string filePath, string args);

        /// <summary>
        /// The base constructor should be the only one used, and with only the <see cref="Extension"/>
        /// </summary>
        /// <param name="extension">  The file extensions it supports </param>
        protected ScriptExtensionHandler(string extension)
        {
            // Used as the lookup key in DeviceScriptHandler, which lowercases the file extension
            // before matching, so this should be lowercase and include the dot.
            Extension = extension;
        }
    }
}
