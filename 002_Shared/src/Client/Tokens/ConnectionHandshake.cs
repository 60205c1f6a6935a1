namespace Shared.Client.Tokens
{
    /// <summary>
    /// The handshake protocol: TLS or DTLS.
    /// </summary>
    public enum ConnectionHandshake
    {
        Tls,
        Dtls
    }
}
