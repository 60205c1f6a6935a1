using System;
using System.Runtime.InteropServices;

namespace Windows.Shared.UserSessionInfo
{
    /// <summary>
    /// Terminal-services sessions of the machine.
    /// </summary>
    public static class Session
    {
        private const int WtsConnectState = 8;
        private const int WtsActive = 0;

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(IntPtr server, uint sessionId, int infoClass, out IntPtr buffer, out uint bytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);

        /// <summary>
        /// The session attached to the physical console; 0xFFFFFFFF while none is.
        /// </summary>
        public static uint GetActiveConsoleSessionId() => WTSGetActiveConsoleSessionId();

        public static bool IsSessionActive(uint sessionId) => Query(sessionId, WtsConnectState, Marshal.ReadInt32, -1) == WtsActive;

        /// <summary>
        /// One item of the session's information, read from the buffer the system returns; none when
        /// the query fails.
        /// </summary>
        internal static T Query<T>(uint sessionId, int infoClass, Func<IntPtr, T> read, T none)
        {
            if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out var buffer, out _))
            {
                return none;
            }

            try
            {
                return read(buffer);
            }
            finally
            {
                WTSFreeMemory(buffer);
            }
        }
    }
}
