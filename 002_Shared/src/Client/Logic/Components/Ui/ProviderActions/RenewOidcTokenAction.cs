namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Single renewal prompt for an OIDC token.
    /// </summary>
    public class RenewOidcTokenAction : RenewUserAction
    {
        private const string FixedId = "renew-oidc";

        public RenewOidcTokenAction(string name) : base(FixedId, name)
        {
        }

        public override string ToString()
        {
            return "Name: " + Name;
        }

        public override string Type => "renewOidc";
    }
}
