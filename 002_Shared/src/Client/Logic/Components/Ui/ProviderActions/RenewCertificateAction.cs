namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Single renewal prompt for a certificate.
    /// </summary>
    public class RenewCertificateAction : RenewUserAction
    {
        private const string FixedId = "renew-certificate";

        public RenewCertificateAction(string name) : base(FixedId, name)
        {
        }

        public override string ToString()
        {
            return "Name: " + Name;
        }

        public override string Type => "renewCertificate";
    }
}
