namespace Shared.Client.Tokens

{
    /// <summary>
    /// Why a secure certificate is used.
    /// </summary>
    public enum SecureCertificatePurpose
    {
        Certificate,
        SmartCardReader
    }
}
