using System.Diagnostics;
using Shared.Client.DeviceClaims.Implementations;

namespace Stratus.WindowsClient.Script
{
    /// <summary>
    /// Runs .ps1 device scripts with Windows PowerShell, without profile or prompts.
    /// </summary>
    public class PowerShellScriptExtension : ScriptExtensionHandler
    {
        public PowerShellScriptExtension() : base(".ps1")
        {
        }

        public override ProcessStartInfo CreateProcessInfo(string filePath, string args)
        {
            return new ProcessStartInfo(WindowsPaths.PowerShellPath,
                $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{filePath}\" {args}");
        }
    }
}
