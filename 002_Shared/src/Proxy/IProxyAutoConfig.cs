namespace Shared.Proxy
{
    /// <summary>
    /// Reads and writes the operating system's proxy settings as a single OsProxyConfig.
    /// </summary>
    public interface IProxyAutoConfig
    {
        void SetOsProxyConfig(OsProxyConfig config);
        OsProxyConfig GetOsProxyConfig();
    }
}
