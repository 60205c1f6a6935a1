namespace Shared.Client.DeviceClaims
{
    /// <summary>
    /// The kind of client being run.
    /// </summary>
    public enum ClientType
    {
        Full,
        Lite,
        Headless,
        Sso,
        Connector,
        Web
    }
}
