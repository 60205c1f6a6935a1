using System;
using System.Text;
using System.Text.RegularExpressions;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Utility;
using Json = Shared.Utility.Json;

namespace Shared.Client.Url
{
    /// <summary>
    /// Turns pasted controller addresses into a scheme-and-host URI and extracts the base64url
    /// config carried in the path.
    /// </summary>
    public static class UrlFormatter
    {
        public static Uri NormalizedControllerUrl(string controllerUrl)
        {
            return NormalizedControllerUrl(controllerUrl, out _);
        }

        /// <summary>
        /// Returns null for blank or malformed input instead of throwing; urlConfig is set only
        /// when a URI is produced.
        /// </summary>
        public static Uri NormalizedControllerUrl(string controllerUrl, out string urlConfig)
        {
            urlConfig = null;
            if (string.IsNullOrWhiteSpace(controllerUrl))
            {
                return null;
            }
            
            // Remove spaces, carriage return and new lines( Usecase: multiple lines in clipboard when using authcode )
            controllerUrl = Regex.Replace(controllerUrl,@"\r\n?|\n|\s+","");
            
            if (controllerUrl.StartsWith("evsatix://", StringComparison.OrdinalIgnoreCase))
            {
                // Replace is case-sensitive, so a mixed-case prefix passes the check but is not
                // rewritten and the URL then fails the well-formed test.
                controllerUrl = controllerUrl.Replace("evsatix://", "https://");
            }
            else if (!controllerUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                controllerUrl = controllerUrl.Insert(0, "https://");
            }

            if (!Uri.IsWellFormedUriString(controllerUrl, UriKind.Absolute))
            {
                return null;
            }

            var uri = new Uri(controllerUrl.Trim());
            // The config is read before the path is dropped, because the returned URI keeps only
            // scheme, host and port, in lower case.
            urlConfig = GetUrlConfig(uri);
            return new Uri(uri.GetLeftPart(UriPartial.Authority).ToLower());
        }

        /// <summary>
        /// Strips the leading slash from the path; a bare host has the path "/", which yields an
        /// empty string.
        /// </summary>
        public static string GetUrlConfig(Uri controllerUrl)
        {
            return string.IsNullOrEmpty(controllerUrl?.LocalPath) ? null : controllerUrl.LocalPath.Substring(1);
        }

        /// <summary>
        /// Maps base64url characters to standard base64 and restores the padding; a length of 4n+1
        /// can never be valid.
        /// </summary>
        private static byte[] ParseBase64Url(string base64)
        {
            base64 = base64.Replace('-', '+');
            base64 = base64.Replace('_', '/');
            // For example, a length of 10 (remainder 2) gets "==" and a length of 11 gets "=".
            switch (base64.Length % 4)
            {
                case 2:
                    base64 += "==";
                    goto case 0;
                case 3:
                    base64 += "=";
                    goto case 0;
                default:
                    throw new FormatException("Illegal base64url string!");
                case 0:
                    return Convert.FromBase64String(base64);
            }
        }

        /// <summary>
        /// Any failure in decoding or in the JSON is logged and turned into null, so callers test
        /// for null instead of catching.
        /// </summary>
        public static UrlConfigContract ParseUrlConfig(string configJsonBase64)
        {
            try
            {
                var bytes = ParseBase64Url(configJsonBase64);
                var config = Json.Serializer.ToObject<UrlConfigContract>(Encoding.UTF8.GetString(bytes));
                
                Log.Info($"URL config parsed. SPA key name: {config.Spa?.Name}");
                return config;
            }
            catch (Exception e)
            {
                Log.Warn($"Invalid URL config received. {e.Message}.");
            }

            return null;
        }

        /// <summary>
        /// Each rejection throws UrlException with a message the user can read; a URI is returned
        /// only with a config that names the CA fingerprint and identity provider.
        /// </summary>
        public static Uri ValidateControllerUrl(string url, out UrlConfigContract urlConfig)
        {
            var uri = NormalizedControllerUrl(url, out var configBase64);
            if (uri == null)
            {
                throw new UrlException("Invalid Controller URL.",
                    DisplayMessages.InvalidControllerUrl);
            }

            if (string.IsNullOrEmpty(configBase64))
            {
                throw new UrlException("Received URL without config.", DisplayMessages.LoginValidationFailed);
            }

            urlConfig = ParseUrlConfig(configBase64);
            if (urlConfig == null)
            {
                throw new UrlException("Received invalid config in the URL.",
                    DisplayMessages.LoginValidationFailed);
            }

            if (string.IsNullOrEmpty(urlConfig.CaFingerprint) || string.IsNullOrEmpty(urlConfig.IdentityProviderName))
            {
                throw new UrlException("URL Config does not include CA Fingerprint or Identity Provider.",
                    DisplayMessages.UnsupportedUrl);
            }

            return uri;
        }
    }
}
