using System.Collections.Generic;

namespace Shared.Client.Resources
{
    /// <summary>
    /// The texts by key. English is the only language shipped.
    /// </summary>
    public static class I18NHelper
    {
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            ["AdditionalAuthenticationFailed"] = "Additional authentication failed.",
            ["ApiIncompatibleError"] = "This client version is not compatible with the controller. Please update the client.",
            ["CertificateFailed"] = "Sign-in with the certificate failed.",
            ["CertificateLibraryError"] = "The certificate store could not be read.",
            ["CertificateNotSupported"] = "The selected certificate is not supported.",
            ["CertificateSignError"] = "The certificate could not sign the request.",
            ["ControllerConnectionError"] = "Could not connect to the controller.",
            ["CouldNotEstablishConnection"] = "Could not establish a connection.",
            ["DefaultOnBoardingOtpMessage"] = "Enter the one-time password.",
            ["DefaultOnBoardingOtpPushMessage"] = "Approve the sign-in request on your device.",
            ["DisplayNameNoSpecialChar"] = "The display name must not contain special characters.",
            ["FIDO2IncorrectKeyError"] = "This security key is not registered for your account.",
            ["FIDO2InternalError"] = "The security key could not be used.",
            ["FIDO2InvalidPinError"] = "The security key PIN is incorrect.",
            ["FIDO2PinBlocked"] = "The security key PIN is blocked.",
            ["FIDO2UserCancelled"] = "The security key request was cancelled.",
            ["InternalError"] = "An internal error occurred.",
            ["InvalidCertificateError"] = "The controller certificate is not valid.",
            ["InvalidCertificatePinError"] = "The certificate PIN is incorrect.",
            ["InvalidControllerUrl"] = "The controller URL is not valid.",
            ["InvalidIdentityProvider"] = "The identity provider is not valid.",
            ["InvalidOtp"] = "The one-time password is incorrect.",
            ["InvalidPassword"] = "The user name or password is incorrect.",
            ["LicenseError"] = "The controller license does not allow this sign-in.",
            ["LoginFailed"] = "Sign-in failed.",
            ["LoginValidationFailed"] = "The setup URL could not be validated.",
            ["NoEntitlementToken"] = "No entitlements were received.",
            ["NotAController"] = "The server is not a controller.",
            ["OidcFailed"] = "Sign-in with the identity provider failed.",
            ["OnBoardingFailedError"] = "Enrolment of the second factor failed.",
            ["OnBoardingLoginFailed"] = "Sign-in during enrolment failed.",
            ["PleaseContactYourAdministrator"] = "Please contact your administrator.",
            ["ProcessFailedToStart"] = "The program could not be started.",
            ["RadiusReEnter"] = "Please enter the code again.",
            ["SamlFailed"] = "Sign-in with the identity provider failed.",
            ["UnsupportedUrl"] = "This URL is not supported.",
            ["Exception.ConnectionFail"] = "The connection failed.",
            ["Exception.InvalidCert"] = "The certificate is not valid.",
            ["Warning.SignOutAfterIdle"] = "You were signed out after a period of inactivity.",
        };

        /// <summary>
        /// Only English ships, so every locale reads the English texts.
        /// </summary>
        public static void SetLanguageFromLocale(string locale)
        {
        }

        /// <summary>
        /// The text of the key, else the key itself.
        /// </summary>
        public static string Localize(string key)
        {
            return English.TryGetValue(key, out var text) ? text : key;
        }
    }
}
