using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Shared.Debug
{

    public static class PlatformInformation
    {
        #region DetectOs Implementation
        [DllImport("libc")]
        private static extern int uname(IntPtr buf);

        public static OperatingSystem DetectOs()
        {
            // A backslash directory separator is taken to mean Windows; any other platform is
            // Darwin or otherwise Linux.
            if (Path.DirectorySeparatorChar == '\\') return OperatingSystem.Windows;
            return IsRunningOnDarwin() ? OperatingSystem.Osx : OperatingSystem.Linux;
        }

        private static bool IsRunningOnDarwin()
        {
            var buf = IntPtr.Zero;
            try
            {
                // The buffer is oversized on purpose because the utsname layout differs by
                // platform; only the first field, sysname, is read as a null-terminated string.
                buf = Marshal.AllocHGlobal(8192);
                // This is a hacktastic way of getting sysname from uname ()
                if (uname(buf) == 0)
                {
                    var osName = Marshal.PtrToStringAnsi(buf);
                    if (osName != null && osName == "Darwin")
                        return true;
                }
            }
            catch
            {
                // ignored
            }
            finally
            {
                if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
            }

            return false;
        }

        #endregion

        private static string GetCustomDescription(object objEnum)
        {
            // Reads the DescriptionAttribute of the enum member and falls back to its name when
            // none is set.
            var memInfo = objEnum.GetType().GetField(objEnum.ToString());
            var att = (DescriptionAttribute[]) memInfo.GetCustomAttributes(typeof(DescriptionAttribute), false);

            return att.Length == 0 ? objEnum.ToString() : att[0].Description;
        }
        private static string Description(this Enum value)
        {
            return GetCustomDescription(value);
        }


        public static string PrintOs()
        {
            return DetectOs().Description();
        }
    }
}
