namespace Shared.Client.Resources
{
    /// <summary>
    /// The texts shown to the user; each is looked up in the current language by its name.
    /// </summary>
    public static class DisplayMessages
    {
        public static string AdditionalAuthenticationFailed => I18NHelper.Localize(nameof(AdditionalAuthenticationFailed));
        public static string ApiIncompatibleError => I18NHelper.Localize(nameof(ApiIncompatibleError));
        public static string CertificateFailed => I18NHelper.Localize(nameof(CertificateFailed));
        public static string CertificateLibraryError => I18NHelper.Localize(nameof(CertificateLibraryError));
        public static string CertificateNotSupported => I18NHelper.Localize(nameof(CertificateNotSupported));
        public static string CertificateSignError => I18NHelper.Localize(nameof(CertificateSignError));
        public static string ControllerConnectionError => I18NHelper.Localize(nameof(ControllerConnectionError));
        public static string CouldNotEstablishConnection => I18NHelper.Localize(nameof(CouldNotEstablishConnection));
        public static string DefaultOnBoardingOtpMessage => I18NHelper.Localize(nameof(DefaultOnBoardingOtpMessage));
        public static string DefaultOnBoardingOtpPushMessage => I18NHelper.Localize(nameof(DefaultOnBoardingOtpPushMessage));
        public static string DisplayNameNoSpecialChar => I18NHelper.Localize(nameof(DisplayNameNoSpecialChar));
        public static string FIDO2IncorrectKeyError => I18NHelper.Localize(nameof(FIDO2IncorrectKeyError));
        public static string FIDO2InternalError => I18NHelper.Localize(nameof(FIDO2InternalError));
        public static string FIDO2InvalidPinError => I18NHelper.Localize(nameof(FIDO2InvalidPinError));
        public static string FIDO2PinBlocked => I18NHelper.Localize(nameof(FIDO2PinBlocked));
        public static string FIDO2UserCancelled => I18NHelper.Localize(nameof(FIDO2UserCancelled));
        public static string InternalError => I18NHelper.Localize(nameof(InternalError));
        public static string InvalidCertificateError => I18NHelper.Localize(nameof(InvalidCertificateError));
        public static string InvalidCertificatePinError => I18NHelper.Localize(nameof(InvalidCertificatePinError));
        public static string InvalidControllerUrl => I18NHelper.Localize(nameof(InvalidControllerUrl));
        public static string InvalidIdentityProvider => I18NHelper.Localize(nameof(InvalidIdentityProvider));
        public static string InvalidOtp => I18NHelper.Localize(nameof(InvalidOtp));
        public static string InvalidPassword => I18NHelper.Localize(nameof(InvalidPassword));
        public static string LicenseError => I18NHelper.Localize(nameof(LicenseError));
        public static string LoginFailed => I18NHelper.Localize(nameof(LoginFailed));
        public static string LoginValidationFailed => I18NHelper.Localize(nameof(LoginValidationFailed));
        public static string NoEntitlementToken => I18NHelper.Localize(nameof(NoEntitlementToken));
        public static string NotAController => I18NHelper.Localize(nameof(NotAController));
        public static string OidcFailed => I18NHelper.Localize(nameof(OidcFailed));
        public static string OnBoardingFailedError => I18NHelper.Localize(nameof(OnBoardingFailedError));
        public static string OnBoardingLoginFailed => I18NHelper.Localize(nameof(OnBoardingLoginFailed));
        public static string PleaseContactYourAdministrator => I18NHelper.Localize(nameof(PleaseContactYourAdministrator));
        public static string ProcessFailedToStart => I18NHelper.Localize(nameof(ProcessFailedToStart));
        public static string RadiusReEnter => I18NHelper.Localize(nameof(RadiusReEnter));
        public static string SamlFailed => I18NHelper.Localize(nameof(SamlFailed));
        public static string UnsupportedUrl => I18NHelper.Localize(nameof(UnsupportedUrl));
    }
}
