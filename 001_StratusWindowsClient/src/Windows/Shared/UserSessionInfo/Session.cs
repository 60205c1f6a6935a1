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

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(IntPtr server, uint sessionId, int infoClass, out IntPtr buffer, out uint bytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);

        /// <summary>
        /// The session attached to the physical console; 0xFFFFFFFF while none is.
        /// </summary>
        public static uint GetActiveConsoleSessionId() => WTSGetActiveConsoleSessionId();

        public static bool IsSessionActive(uint sessionId)
        {
            if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, WtsConnectState, out var buffer, out _))
            {
                return false;
            }

            try
            {
                return Marshal.ReadInt32(buffer) == WtsActive;
            }
            finally
            {
                WTSFreeMemory(buffer);
            }
        }
    }
}
