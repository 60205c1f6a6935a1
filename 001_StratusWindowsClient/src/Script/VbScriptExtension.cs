using System.Diagnostics;
using System.IO;
using Shared.Client.DeviceClaims.Implementations;

namespace Stratus.WindowsClient.Script
{
    /// <summary>
    /// Runs .vbs device scripts with the console script host.
    /// </summary>
    public class VbScriptExtension : ScriptExtensionHandler
    {
        public VbScriptExtension() : base(".vbs")
        {
        }

        public override ProcessStartInfo CreateProcessInfo(string filePath, string args)
        {
            return new ProcessStartInfo(Path.Combine(WindowsPaths.GetSysNativePath(), "cscript.exe"),
                $"//NoLogo \"{filePath}\" {args}");
        }
    }
}
