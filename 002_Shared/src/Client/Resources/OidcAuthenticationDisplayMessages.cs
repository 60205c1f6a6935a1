namespace Shared.Client.Resources
{
    public class OidcAuthenticationDisplayMessages : AuthenticationDisplayMessages
    {
        public override string AuthenticationFailed => DisplayMessages.OidcFailed;
    }
}
