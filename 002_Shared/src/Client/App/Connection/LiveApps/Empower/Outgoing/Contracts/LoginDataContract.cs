using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// View data for the login view. Each of the three sections is written even when null, so the
    /// UI always finds the keys.
    /// </summary>
    [DataContract]
    public class LoginDataContract
    {
        [DataMember(Name = "setup", EmitDefaultValue = true)]
        public SetupContract Setup;
        
        [DataMember(Name = "login", EmitDefaultValue = true)]
        public LoginViewContract LoginView;

        [DataMember(Name = "mfa", EmitDefaultValue = true)]
        public MfaContract Mfa;
    }

    [DataContract]
    public class LoginViewContract
    {
        /// <summary>
        /// With EmitDefaultValue false, null strings and false flags are left out entirely. The UI
        /// must treat a missing key as null or false.
        /// </summary>
        [DataMember(Name = "username", EmitDefaultValue = false)]
        public string Username;

        [DataMember(Name = "rememberMe", EmitDefaultValue = false)]
        public bool RememberMe;

        [DataMember(Name = "type", EmitDefaultValue = false)]
        public string Type;

        [DataMember(Name = "certificateLogin", EmitDefaultValue = false)]
        public CertificateLoginContract CertificateLogin;

        [DataMember(Name = "externalProcessing", EmitDefaultValue = false)]
        public bool ExternalProcessing;

        [DataMember(Name = "externalErrorMessage", EmitDefaultValue = false)]
        public string ExternalErrorMessage;

        /// <summary>
        /// The error of the sign-in on screen (refused credentials, a wrong code...), which removeLoginError clears.
        /// </summary>
        [DataMember(Name = "errorMessage", EmitDefaultValue = false)]
        public string ErrorMessage;

        [DataMember(Name = "logoutMessage", EmitDefaultValue = false)]
        public string LogoutMessage;

        [DataMember(Name = "useStoredCredentials", EmitDefaultValue = false)]
        public bool UseStoredCredentials;

        [DataMember(Name = "provider", EmitDefaultValue = false)]
        public string Provider;
    }
    
    /// <summary>
    /// State for signing in with a certificate. A requiresPin of false is not sent at all.
    /// </summary>
    [DataContract]
    public class CertificateLoginContract
    {
        [DataMember(Name = "certificates", EmitDefaultValue = false)]
        public List<CertificateContract> Certificates;

        [DataMember(Name = "selectedCertificate", EmitDefaultValue = false)]
        public CertificateContract SelectedCertificate;

        [DataMember(Name = "pin", EmitDefaultValue = false)]
        public string Pin;

        [DataMember(Name = "requiresPin", EmitDefaultValue = false)]
        public bool RequirePin;
    }

    /// <summary>
    /// Certificate details for the picker. Every key is always written, even when empty.
    /// </summary>
    [DataContract]
    public class CertificateContract
    {
        [DataMember(Name = "thumbprint")]
        public string Thumbprint;

        [DataMember(Name = "name")]
        public string Name;

        [DataMember(Name = "issuer")]
        public string Issuer;

        [DataMember(Name = "subjectAlternativeName")]
        public string SubjectAlternativeName;

        [DataMember(Name = "validFrom")]
        public string ValidFrom;

        [DataMember(Name = "validTo")]
        public string ValidTo;

        [DataMember(Name = "hasPriority")]
        public bool HasPriority;
    }
    
    /// <summary>
    /// One-time code setup data. Fields left null are omitted from the output.
    /// </summary>
    [DataContract]
    public class MfaContract
    {
        [DataMember(Name = "otpMessage", EmitDefaultValue = false)]
        public string OtpMessage;

        [DataMember(Name = "otpBarcode", EmitDefaultValue = false)]
        public string OtpBarcode;

        [DataMember(Name = "otpSecret", EmitDefaultValue = false)]
        public string OtpSecret;

        [DataMember(Name = "otpUrl", EmitDefaultValue = false)]
        public string OtpAuthUrl;

        [DataMember(Name = "inputType", EmitDefaultValue = false)]
        public string InputType;
    }
}
