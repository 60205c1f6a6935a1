namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Adds a mutable progress flag to the login action. It starts as false.
    /// </summary>
    public class SamlLoginAction : AuthenticationLoginAction
    {
        public bool LoginInProgress { get; set; }
    }
}
