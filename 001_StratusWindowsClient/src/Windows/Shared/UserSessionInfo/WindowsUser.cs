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
            var name = Session.Query((uint)sessionId, WtsUserName, Marshal.PtrToStringUni, null);
            return string.IsNullOrEmpty(name) ? null : new WindowsUser(name, Session.Query((uint)sessionId, WtsDomainName, Marshal.PtrToStringUni, null));
        }
    }
}
