using System;
using System.Diagnostics;
using Shared.Debug;

namespace Shared.Utility
{
    public static class ProcessExecution
    {
        /// <summary>
        /// Runs the process described by startInfo, or the file at path with args when startInfo is
        /// null (through the system shell when useShellExecute is set: cmd on Windows, sh
        /// elsewhere), and returns its trimmed standard output. A process still running after
        /// timeout milliseconds is killed and gives null.
        /// </summary>
        public static string RunProcessAndGetOutput(string path, string args, ProcessStartInfo startInfo, int timeout, bool useShellExecute)
        {
            if (startInfo == null)
            {
                startInfo = !useShellExecute
                    ? new ProcessStartInfo(path, args ?? "")
                    : Environment.OSVersion.Platform == PlatformID.Win32NT
                        ? new ProcessStartInfo("cmd.exe", $"/c \"\"{path}\" {args}\"")
                        : new ProcessStartInfo("/bin/sh", $"\"{path}\" {args}");
            }
            // Output can only be read from a process started without the shell.
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.CreateNoWindow = true;

            using (var process = Process.Start(startInfo))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(timeout))
                {
                    Log.Warn($"'{startInfo.FileName}' did not finish within {timeout} ms and is stopped.");
                    try
                    {
                        process.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    return null;
                }
                return output.Result.Trim();
            }
        }
    }
}
