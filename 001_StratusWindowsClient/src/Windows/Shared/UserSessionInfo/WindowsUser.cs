using System;
using System.Runtime.InteropServices;

namespace Windows.Shared.UserSessionInfo
{
    /// <summary>
    /// The user signed in to a Windows session.
    /// </summary>
    public class WindowsUser
    {
        private const int WtsUserName = 5;
        private const int WtsDomainName = 7;

        public string Name { get; }
        public string Domain { get; }

        public WindowsUser(string name, string domain)
        {
            Name = name;
            Domain = domain;
        }

        public string CreateUserString() => CreateUserString(Name, Domain);

        /// <summary>
        /// "domain\user" in lower case, since Windows names are case-insensitive and callers
        /// compare these strings directly.
        /// </summary>
        public static string CreateUserString(string user, string domain) => $"{domain}\\{user}".ToLowerInvariant();

        /// <summary>
        /// The user of a session, or null when the session has none (such as the logon screen).
        /// </summary>
        public static WindowsUser FromSession(int sessionId)
        {
            var name = QuerySession(sessionId, WtsUserName);
            return string.IsNullOrEmpty(name) ? null : new WindowsUser(name, QuerySession(sessionId, WtsDomainName));
        }

        private static string QuerySession(int sessionId, int infoClass)
        {
            if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out var buffer, out _))
            {
                return null;
            }

            try
            {
                return Marshal.PtrToStringUni(buffer);
            }
            finally
            {
                WTSFreeMemory(buffer);
            }
        }

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);
    }
}
