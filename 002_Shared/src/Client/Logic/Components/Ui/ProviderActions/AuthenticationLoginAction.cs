namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Login that may reuse or keep credentials.
    /// </summary>
    public abstract class AuthenticationLoginAction : LoginAction, IAuthenticationsAction
    {
        public bool RememberMe { get; set; }

        public bool UseStoredCredentials { get; set; }
    }
}
