namespace Shared.Client.Resources
{
    public class CertificateAuthenticationDisplayMessages : AuthenticationDisplayMessages
    {
        public override string AuthenticationFailed => DisplayMessages.CertificateFailed;
    }
}
