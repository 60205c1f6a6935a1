using System;

namespace Windows.Shared.Resources
{
    public static class RegistryConstants
    {
        private const string Uninstall = "Microsoft\\Windows\\CurrentVersion\\Uninstall\\Evsatix SDP";

        /// <summary>
        /// The Add/Remove Programs key of the client. A 32-bit process on a 64-bit system finds it
        /// under WOW6432Node.
        /// </summary>
        public static string GetArpFromArchitecture()
        {
            return !Environment.Is64BitProcess && Environment.Is64BitOperatingSystem
                ? "HKLM\\Software\\WOW6432Node\\" + Uninstall
                : "HKLM\\Software\\" + Uninstall;
        }
    }
}
