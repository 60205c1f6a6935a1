using System.Net;
using System.Security;
using System.Text;

namespace Shared.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// FNV-1a over the UTF-16 code units: the same value in every run, unlike string.GetHashCode.
        /// </summary>
        public static int GetStableHashCode(this string value)
        {
            unchecked
            {
                var hash = (int)2166136261;
                foreach (var c in value)
                {
                    hash = (hash ^ c) * 16777619;
                }
                return hash;
            }
        }

        public static SecureString ToSecureString(this string value)
        {
            if (value == null)
            {
                return null;
            }
            var secure = new SecureString();
            foreach (var c in value)
            {
                secure.AppendChar(c);
            }
            secure.MakeReadOnly();
            return secure;
        }

        public static string ToSystemString(this SecureString value)
        {
            return value == null ? null : new NetworkCredential(string.Empty, value).Password;
        }

        public static byte[] ToByteArray(this SecureString value, Encoding encoding)
        {
            return encoding.GetBytes(value.ToSystemString() ?? string.Empty);
        }
    }
}
