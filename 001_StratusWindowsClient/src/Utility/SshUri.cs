using System;
using System.Diagnostics;
using System.IO;
using Shared.Debug;

namespace Stratus.WindowsClient.Utility
{
    public static class SshUri
    {
        private const string PuTTY = @"putty.exe";

        public static bool Run(string uri, string loginAs)
        {
            if (uri.Length < 6)
            {
                throw new Exception("URI is too short");
            }

            var arguments = uri.Substring(6).Replace("/", "");
            if (string.IsNullOrEmpty(arguments) || string.IsNullOrEmpty(loginAs))
            {
                throw new Exception("No valid parameters");
            }
            // PuTTY is preferred. The console wait only happens on the ssh.exe fallback, so the
            // user can read its output after exit.
            if (TryPuTTY(arguments, loginAs))
            {
                return true;
            }
            var result = TrySSH(arguments, loginAs);
            Console.WriteLine("Press any key to exit...");
            Console.ReadKey();
            return result;
        }

        /// <summary>
        /// The launch counts as success once the process starts; PuTTY's exit code is never
        /// checked. A failure to launch, such as putty.exe not being on PATH, returns false.
        /// </summary>
        private static bool TryPuTTY(string arguments, string loginAs)
        {
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = PuTTY,
                    UseShellExecute = false,
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    CreateNoWindow = false
                };
                AddConnectionArguments(startInfo, arguments, loginAs, "-P");
                Process.Start(startInfo);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        private static bool TrySSH(string arguments, string loginAs)
        {
            var ssh = WindowsPaths.SshPath;
            if (!File.Exists(ssh))
            {
                Log.Error("ssh.exe is not installed");
                return false;
            }
            var startInfo = new ProcessStartInfo
            {
                FileName = ssh,
                UseShellExecute = false,
                CreateNoWindow = false
            };
            AddConnectionArguments(startInfo, arguments, loginAs, "-p");
            try
            {
                // This waits for the session to end, so Run returns only after the ssh.exe session
                // closes.
                var p = Process.Start(startInfo);
                p?.WaitForExit();
            }
            catch (Exception e)
            {
                Log.Error($"SSH failed to start: '{e.Message}'");
                return false;
            }

            return true;
        }

        /// <summary>
        /// "host:port" becomes "user@host", then the port switch, then the port. PuTTY needs "-P"
        /// and ssh needs "-p". A second ':' and anything after it are ignored.
        /// </summary>
        private static void AddConnectionArguments(ProcessStartInfo startInfo, string arguments, string loginAs, string portSwitch)
        {
            if (arguments.IndexOf(':') > 0)
            {
                var splitted = arguments.Split(":");
                startInfo.ArgumentList.Add(loginAs + "@" + splitted[0]);
                startInfo.ArgumentList.Add(portSwitch);
                startInfo.ArgumentList.Add(splitted[1].Trim());
            }
            else
            {
                startInfo.ArgumentList.Add(loginAs + "@" + arguments);
            }
            startInfo.PasteArgumentList();
        }
    }
}
