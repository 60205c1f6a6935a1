using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.UserAction.Types
{
    /// <summary>
    /// Credentials for a password remedy; each factory sets just one kind of proof alongside the
    /// remedy properties.
    /// </summary>
    public class EnterPasswordInfo
    {
        public RemedyProperties RemedyProperties { get; set; }

        public string Password { get; set; }

        public string SamlToken { get; set; }

        public string IdToken { get; set; }

        public string AccessToken { get; set; }

        public SignedData SignedData { get; set; }

        public static EnterPasswordInfo Credentials(RemedyProperties remedyProperties, string password)
        {
            return new EnterPasswordInfo
            {
                Password = password,
                RemedyProperties = remedyProperties
            };
        }

        public static EnterPasswordInfo Saml(RemedyProperties remedyProperties, string samlToken)
        {
            return new EnterPasswordInfo
            {
                SamlToken = samlToken,
                RemedyProperties = remedyProperties
            };
        }
        
        public static EnterPasswordInfo Certificate(RemedyProperties remedyProperties, SignedData signedData)
        {
            return new EnterPasswordInfo
            {
                SignedData = signedData,
                RemedyProperties = remedyProperties
            };
        }
        
        /// <summary>
        /// Only the id token is set; AccessToken stays null.
        /// </summary>
        public static EnterPasswordInfo Oidc(RemedyProperties remedyProperties, string idToken)
        {
            return new EnterPasswordInfo
            {
                IdToken = idToken,
                RemedyProperties = remedyProperties
            };
        }

        /// <summary>
        /// Shows only the remedy properties, never the password or tokens.
        /// </summary>
        public override string ToString()
        {
            return $"[ClaimSuffix: '{RemedyProperties}']";
        }
    }
}
