using System;
using System.Runtime.InteropServices;
using System.Text;
using Shared.Debug;
using Windows.Shared.UserSessionInfo;

namespace Windows.Shared.Utils
{
    /// <summary>
    /// Starts processes from a service in the session of the user at the console, with that user's
    /// token and environment.
    /// </summary>
    public static class ProcessExtensions
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct ProcessInformation
        {
            public IntPtr Process;
            public IntPtr Thread;
            public int ProcessId;
            public int ThreadId;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            public int Size;
            public string Reserved;
            public string Desktop;
            public string Title;
            public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
            public short ShowWindow;
            public short Reserved2Size;
            public IntPtr Reserved2, StdInput, StdOutput, StdError;
        }

        private const uint NoActiveSession = 0xFFFFFFFF;
        private const uint MaximumAllowed = 0x02000000;
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;
        private const uint CreateUnicodeEnvironment = 0x00000400;
        private const uint CreateNewConsole = 0x00000010;
        private const uint CreateNoWindow = 0x08000000;
        private const int StartfUseShowWindow = 0x00000001;
        private const short SwHide = 0;
        private const short SwShow = 5;

        /// <summary>
        /// Returns null when there is no user at the console or the process cannot be created.
        /// cmdLine is appended to the quoted application path, so it starts with a space.
        /// </summary>
        public static ProcessInformation? StartProcessAsCurrentUser(string app, string cmdLine, string workDir, bool visible)
        {
            var sessionId = Session.GetActiveConsoleSessionId();
            if (sessionId == NoActiveSession || !WTSQueryUserToken(sessionId, out var sessionToken))
            {
                Log.Error($"No user token for the console session '{sessionId}' ({Marshal.GetLastWin32Error()})");
                return null;
            }

            var userToken = IntPtr.Zero;
            var environment = IntPtr.Zero;
            try
            {
                if (!DuplicateTokenEx(sessionToken, MaximumAllowed, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out userToken) ||
                    !CreateEnvironmentBlock(out environment, userToken, false))
                {
                    Log.Error($"Could not prepare the user token ({Marshal.GetLastWin32Error()})");
                    return null;
                }

                var startupInfo = new StartupInfo
                {
                    Size = Marshal.SizeOf<StartupInfo>(),
                    Desktop = "winsta0\\default",
                    Flags = StartfUseShowWindow,
                    ShowWindow = visible ? SwShow : SwHide
                };
                var flags = CreateUnicodeEnvironment | (visible ? CreateNewConsole : CreateNoWindow);
                var commandLine = new StringBuilder($"\"{app}\"{cmdLine}");
                if (!CreateProcessAsUser(userToken, app, commandLine, IntPtr.Zero, IntPtr.Zero, false, flags, environment, workDir, ref startupInfo, out var processInformation))
                {
                    Log.Error($"Could not start '{app}' as the console user ({Marshal.GetLastWin32Error()})");
                    return null;
                }

                return processInformation;
            }
            finally
            {
                if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
                if (userToken != IntPtr.Zero) CloseHandle(userToken);
                CloseHandle(sessionToken);
            }
        }

        /// <summary>
        /// Waits up to the given time for the process to exit, then releases its handles.
        /// </summary>
        public static void WaitForProcess(ProcessInformation? process, int milliseconds)
        {
            if (!process.HasValue) return;
            WaitForSingleObject(process.Value.Process, (uint)milliseconds);
            CloseHandles(process.Value);
        }

        public static void TerminateProcess(ProcessInformation? process)
        {
            if (!process.HasValue) return;
            TerminateProcess(process.Value.Process, 0);
            CloseHandles(process.Value);
        }

        private static void CloseHandles(ProcessInformation process)
        {
            CloseHandle(process.Thread);
            CloseHandle(process.Process);
        }

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes, int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool TerminateProcess(IntPtr process, uint exitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
