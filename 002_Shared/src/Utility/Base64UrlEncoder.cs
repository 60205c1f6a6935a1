using System;
using System.Text;

namespace Shared.Utility
{
    /// <summary>
    /// Base64url (RFC 4648 section 5) without padding, as JWTs use it. Invalid input throws
    /// FormatException.
    /// </summary>
    public static class Base64UrlEncoder
    {
        public static string Encode(string text)
        {
            return Encode(Encoding.UTF8.GetBytes(text));
        }

        public static string Encode(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static string Decode(string base64Url)
        {
            return Encoding.UTF8.GetString(DecodeBytes(base64Url));
        }

        public static byte[] DecodeBytes(string base64Url)
        {
            var base64 = base64Url.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }
}
