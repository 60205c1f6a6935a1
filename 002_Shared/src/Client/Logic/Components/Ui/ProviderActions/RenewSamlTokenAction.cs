namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Single renewal prompt for a SAML token.
    /// </summary>
    public class RenewSamlTokenAction : RenewUserAction
    {
        private const string FixedId = "renew-saml";

        public RenewSamlTokenAction(string name) : base(FixedId, name)
        {
        }

        public override string ToString()
        {
            return "Name: " + Name;
        }

        public override string Type => "renewSaml";
    }
}
