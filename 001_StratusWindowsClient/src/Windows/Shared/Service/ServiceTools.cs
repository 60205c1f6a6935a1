using System;
using System.Diagnostics;
using System.IO;
using Shared.Debug;

namespace Windows.Shared.Service
{
    /// <summary>
    /// Installs and configures Windows services through sc.exe; the argument strings callers pass
    /// are in sc.exe syntax ("reset= 30 actions= ...", "depend= ...").
    /// </summary>
    public static class ServiceTools
    {
        private const int ServiceDoesNotExist = 1060;
        private const int ServiceAlreadyRunning = 1056;

        /// <summary>
        /// Removes the service of the legacy name, creates the service (or points an existing one at
        /// binPath) to start automatically, and starts it.
        /// </summary>
        public static bool InstallAndStartService(string legacyName, string name, string displayName, string binPath)
        {
            if (RunSc($"query {legacyName}") == 0)
            {
                Log.Info($"Removing legacy service '{legacyName}'");
                RunSc($"stop {legacyName}");
                RunSc($"delete {legacyName}");
            }

            var exists = RunSc($"query {name}") != ServiceDoesNotExist;
            var verb = exists ? "config" : "create";
            if (RunSc($"{verb} {name} binPath= \"{binPath.Replace("\"", "\\\"")}\" DisplayName= \"{displayName}\" start= auto") != 0)
            {
                Log.Warn($"Failed to {verb} service '{name}'");
                return false;
            }

            var started = RunSc($"start {name}");
            return started == 0 || started == ServiceAlreadyRunning;
        }

        public static bool SetRecoveryOptions(string name, string arguments) => RunSc($"failure {name} {arguments}") == 0;

        public static bool SetDescription(string name, string description) => RunSc($"description {name} {description}") == 0;

        public static bool SetDependency(string name, string dependency) => RunSc($"config {name} {dependency}") == 0;

        private static int RunSc(string arguments)
        {
            var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"), arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            try
            {
                using var process = Process.Start(startInfo);
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Log.Debug($"sc.exe {arguments} exited with {process.ExitCode}: {output.Trim()}");
                return process.ExitCode;
            }
            catch (Exception e)
            {
                Log.Error($"Could not run sc.exe {arguments}: '{e.Message}'");
                return -1;
            }
        }
    }
}
