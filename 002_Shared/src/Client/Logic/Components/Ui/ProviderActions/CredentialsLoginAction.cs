using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Username and password login.
    /// </summary>
    public class CredentialsLoginAction : AuthenticationLoginAction
    {
        public string Username { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// The values are stored before submitting so the processing step sees them.
        /// </summary>
        public void Submit(string username, string password, bool rememberMe, bool gotoSetup = false, bool useStoredCredentials = false)
        {
            Username = username;
            Password = password;
            RememberMe = rememberMe;
            UseStoredCredentials = useStoredCredentials;

            SubmitWithLinks(gotoSetup);
        }

        /// <summary>
        /// Missing credentials are passed on as null name and password; remember-me is always on
        /// here.
        /// </summary>
        public override void ServiceResponse(IConfiguratorManager configurationManager)
        {
            Credentials credentials = configurationManager.GetCredentials();
            Submit(credentials?.Username, credentials?.Password, true, false, false);
        }
    }
}
