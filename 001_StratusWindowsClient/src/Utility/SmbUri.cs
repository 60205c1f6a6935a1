using System;
using System.Diagnostics;
using System.IO;
using Shared.Utility;

namespace Stratus.WindowsClient.Utility
{
    public static class SmbUri
    {
        public static bool Run(string uri)
        {
            // Four characters are skipped as the scheme prefix, for example "smb:".
            if (uri.Length < 4)
            {
                throw new Exception("URI is too short");
            }

            uri = uri.Substring(4).Replace("/", @"\");
            string path = String.Empty;
            string credentials = String.Empty;
            string user = String.Empty;
            string password = String.Empty;

            // Only text before the first '@' counts as credentials. Anything after a second '@' is
            // dropped, and the path is rebuilt with a UNC "\\" prefix.
            if (uri.IndexOf('@') > 0)
            {
                var splitted = uri.Split("@");
                credentials = splitted[0];
                path = @"\\" + splitted[1];
            }
            else
            {
                path = uri;
            }

            if (!string.IsNullOrEmpty(credentials))
            {
                // The leading backslashes that came from "//" are removed from the credentials.
                credentials = credentials.Replace(@"\", "");
                if (credentials.IndexOf(':') > 0)
                {
                    // Only the first two ':' parts are kept, so a password that itself contains
                    // ':' is cut short.
                    var splitted = credentials.Split(":");
                    user = splitted[0];
                    password = splitted[1];
                }
                else
                {
                    user = credentials;
                }
            }

            if (string.IsNullOrEmpty(path) || !path.StartsWith(@"\\"))
            {
                throw new Exception("No valid parameter");
            }

            var netUse = new ProcessStartInfo("net.exe") { UseShellExecute = false };
            netUse.ArgumentList.Add("USE");
            netUse.ArgumentList.Add(path);
            if (!string.IsNullOrEmpty(user))
            {
                if (!string.IsNullOrEmpty(password))
                {
                    // net use takes the password as a positional argument after the share path.
                    netUse.ArgumentList.Add(password);
                }
                netUse.ArgumentList.Add("/USER:" + user);
            }
            netUse.ArgumentList.Add("/PERSISTENT:NO");
            netUse.PasteArgumentList();
            // The mapping has to finish before explorer opens the path, so that the share is
            // already authenticated.
            using (var netProcess = Process.Start(netUse))
            {
                netProcess?.WaitForExit();
            }

            if (File.Exists(path))
            {
                throw new Exception("No valid parameter");
            }

            var explorer = new ProcessStartInfo("explorer.exe") { UseShellExecute = false };
            explorer.ArgumentList.Add(path);
            explorer.PasteArgumentList();
            Process.Start(explorer);
            return true;
        }
    }
}
