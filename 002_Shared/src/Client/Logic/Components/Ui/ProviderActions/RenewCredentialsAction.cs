namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Single renewal prompt for credentials, holding the new password.
    /// </summary>
    public class RenewCredentialsAction : RenewUserAction
    {
        private const string FixedId = "renew-credentials";

        public string Password { get; set; }

        public RenewCredentialsAction(string name) : base(FixedId, name)
        {
        }

        public override string Type => "renewCredentials";
    }
}
