namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// Certificate sign-in: the certificate to use, its PIN, or a cancel or refresh request.
    /// </summary>
    public class LoginCertificateContract
    {
        public string Thumbprint;
        public string Pin;
        public bool CancelPin;
        public bool Refresh;
    }
}
