using System;
using System.IO;

namespace Stratus.WindowsClient
{
    public static class WindowsPaths
    {
        public static readonly string WindowsPath = 
            Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    
        public static readonly string SshPath = 
            Path.Combine(GetSysNativePath(), "openssh", "ssh.exe");

        public static readonly string PowerShellPath = 
            Path.Combine(GetSysNativePath(), "WindowsPowerShell", "v1.0", "powershell.exe");

        public static string GetSysNativePath()
        {
            // A 32-bit process on a 64-bit OS is redirected from system32 to the 32-bit folder.
            // Sysnative reaches the real 64-bit system32.
            return !Environment.Is64BitProcess && Environment.Is64BitOperatingSystem
                ? Path.Combine(WindowsPath, "sysnative")
                : Path.Combine(WindowsPath, "system32");
        }
    }
}
