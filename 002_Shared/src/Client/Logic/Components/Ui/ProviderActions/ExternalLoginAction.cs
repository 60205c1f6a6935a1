namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Login handled by an outside identity provider.
    /// </summary>
    public class ExternalLoginAction : AuthenticationLoginAction
    {
        public bool LoginInProgress { get; set; }

        public string Username { get; set; }

        public string Provider { get; set; }

        public bool SwitchUser { get; set; }
    }
}
