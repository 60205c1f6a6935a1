using System;
using System.Diagnostics;
using System.IO;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Debug;
using Windows.Shared.Resources;
using Windows.Shared.Shell;
using Stratus.WindowsClient.Application.Interfaces;
using Stratus.WindowsClient.Options;
using Stratus.WindowsClient.Utility;

namespace Stratus.WindowsClient.Application {
    /// <summary>
    /// Runs one-shot helper commands. It has no configuration, migration or update step.
    /// </summary>
    public class UtilityApplication : IWindowsApplication {
        private readonly UtilityOptions _options;

        public UtilityApplication(UtilityOptions options) {
            _options = options;
        }

        public void SetupLog(LogLevel parsedLogLevel) {
            // File logging is always on here, under the "utility" name.
            FileLog fileLog = new FileLog(ProgramPaths.GetLogsPath(), "utility");
            ConsoleLog consoleLog = null;
            if (_options.LogToConsole) {
                consoleLog = new ConsoleLog(true);
            }

            Log.Logger = new CompositeLogger(fileLog, consoleLog);
        }

        public bool UpgradeRequired() {
            return false;
        }

        public void PreMigration() {
        }

        public void PostMigration() {
        }

        public WindowsLogicConfiguration CreateConfiguration() {
            // There is nothing to configure, so Start must not dereference windowsConfig.
            return null;
        }

        public bool CheckUpdateAvailable(IVersionUpdateLogic updateLogic) {
            return false;
        }

        public int Start(WindowsLogicConfiguration windowsConfig) {
            // Only the first option that is set is handled, in this order: wait, open process,
            // RDP, SSH, SMB.
            if (_options.WaitForWindows) {
                Log.Info("Waiting for Windows tray to load.");
                // Waits up to 60000 ms (60 s) for the tray, and returns -1 on timeout.
                int result = WaitForShell.WaitForTrayLoaded(60000) ? ExitCodes.Success : -1;
                Log.Info($"Windows tray found res '{result}'.");
                return result;
            }

            if (!string.IsNullOrEmpty(_options.OpenProcess)) {
                Process.Start(new ProcessStartInfo {
                    FileName = _options.OpenProcess,
                    UseShellExecute = true,
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                });

                return ExitCodes.Success;
            }

            if (!string.IsNullOrEmpty(_options.Rdp)) {
                int retVal = StartRdp(_options.Rdp);
                if (retVal != ExitCodes.Success) {
                    // The pause keeps the console open so the user can read the error before the
                    // window closes.
                    Console.WriteLine("Press any key to exit...");
                    Console.ReadKey();
                }
                return retVal;
            }

            if (!string.IsNullOrEmpty(_options.Ssh)) {
                return StartSsh(_options.Ssh);
            }

            if (!string.IsNullOrEmpty(_options.Smb)) {
                return StartSmb(_options.Smb);
            }

            Log.Info("No valid utility option found.");
            return -1;
        }

        private static int StartSsh(string uri) {
            try {
                Console.Write("Login As: ");
                // The username is read before the link is run, because SshUri.Run takes it as an
                // argument.
                string username = Console.ReadLine();
                return SshUri.Run(uri, username) ? ExitCodes.Success : -1;
            }
            catch (Exception e) {
                Console.WriteLine("Failed to run SSH: " + e.Message);
                return -1;
            }
        }

        private static int StartSmb(string uri) {
            try {
                return SmbUri.Run(uri) ? ExitCodes.Success : -1;
            }
            catch (Exception e) {
                Console.WriteLine("Failed to create the process: " + e.Message);
                return -1;
            }
        }

        private static int StartRdp(string uri) {
            // The path is built from %systemroot%; if that variable is unset it becomes
            // "\system32\mstsc.exe".
            string rdpExePath = Environment.GetEnvironmentVariable("systemroot") + "\\system32\\mstsc.exe";
            if (!File.Exists(rdpExePath)) {
                Console.WriteLine("mstsc.exe is not installed");
                return -1;
            }

            string arguments = RdpUriParser.Parser(uri);
            // An empty parse result means the link had no usable fields, so mstsc is not started.
            if (string.IsNullOrEmpty(arguments)) {
                Console.WriteLine("No valid parameters");
                return -1;
            }

            Process.Start(new ProcessStartInfo() {
                FileName = rdpExePath,
                UseShellExecute = true,
                Arguments = arguments,
                WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            });

            return ExitCodes.Success;
        }
    }
}
