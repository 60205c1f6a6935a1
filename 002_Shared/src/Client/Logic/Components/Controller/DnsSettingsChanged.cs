namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Signals a DNS change without data; listeners read the settings themselves.
    /// </summary>
    public delegate void DnsSettingsChanged();
}
