using System;
using System.Runtime.InteropServices;
using Shared.Debug;

namespace Windows.Shared.Security
{
    /// <summary>
    /// Asks the system (WinVerifyTrust) whether a file's embedded Authenticode signature is valid.
    /// </summary>
    public static class WinTrust
    {
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private const int UiNone = 2;
        private const int RevokeNone = 0;
        private const int ChoiceFile = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustFileInfo
        {
            public int StructSize;
            public IntPtr FilePath;
            public IntPtr File;
            public IntPtr KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public int StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public int UiChoice;
            public int RevocationChecks;
            public int UnionChoice;
            public IntPtr FileInfo;
            public int StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public int ProvFlags;
            public int UiContext;
            public IntPtr SignatureSettings;
        }

        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
        private static extern int WinVerifyTrust(IntPtr window, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

        public static bool VerifyEmbeddedSignature(string path)
        {
            var filePath = Marshal.StringToHGlobalUni(path);
            var fileInfo = new WinTrustFileInfo { StructSize = Marshal.SizeOf<WinTrustFileInfo>(), FilePath = filePath };
            var fileInfoPtr = Marshal.AllocHGlobal(fileInfo.StructSize);
            try
            {
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
                var data = new WinTrustData
                {
                    StructSize = Marshal.SizeOf<WinTrustData>(),
                    UiChoice = UiNone,
                    RevocationChecks = RevokeNone,
                    UnionChoice = ChoiceFile,
                    FileInfo = fileInfoPtr
                };
                var result = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
                if (result != 0)
                {
                    Log.Warn($"Signature of '{path}' is not trusted (0x{result:X8}).");
                }
                return result == 0;
            }
            finally
            {
                Marshal.FreeHGlobal(fileInfoPtr);
                Marshal.FreeHGlobal(filePath);
            }
        }
    }
}
