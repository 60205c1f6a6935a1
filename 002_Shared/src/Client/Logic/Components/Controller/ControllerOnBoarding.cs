using System;
using System.Text.RegularExpressions;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Cryptography;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Controller
{
    public static class ControllerOnBoarding
    {
        /// <summary>
        /// Key is prefix-userSection-deviceId, so it differs by controller CA, user and device; it
        /// is null when the provider gives no user section.
        /// </summary>
        public static string DistinguishedOnBoardingCookieKey(string caCertificate, IdentityProvider provider, DeviceInfo deviceInfo)
        {
            var userSection = provider.CreateDistinguishedOnBoardingCookieKey();
            return DistinguishedOnBoardingCookieKey(caCertificate, userSection, deviceInfo);
        }

        public static string DistinguishedOnBoardingCookieKey(string caCertificate, string userSection, DeviceInfo deviceInfo)
        {
            if (string.IsNullOrEmpty(userSection))
            {
                return null;
            }

            var onBoardingPrefix = GetOnBoardingPrefix(caCertificate);
            return $"{onBoardingPrefix}-{userSection}-{deviceInfo.DeviceId}";
        }

        public static string GetOnBoardingPrefix(string caCertificate)
        {
            var fingerprint = caCertificate.GetSha2ThumbprintLower();

            // Puts a colon after every pair except the last; "ab12cd" becomes "ab:12:cd".
            return $"onboardingcookie-{Regex.Replace(fingerprint.ToLower(), "(..(?!$))", "$1:")}"; // Join the fingerprint in groups of 2 for readability
        }
    }
}
