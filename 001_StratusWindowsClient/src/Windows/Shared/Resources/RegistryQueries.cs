using Windows.Shared.SettingsManagement;

namespace Windows.Shared.Resources
{
    /// <summary>
    /// Registry values the installer writes and the client reads.
    /// </summary>
    public static class RegistryQueries
    {
        private const string Evsatix = "HKLM\\Software\\Evsatix\\";

        public static readonly RegistryQuery RegistryLogLevel = new RegistryQuery(Evsatix + "LogLevel");
        public static readonly RegistryQuery RegistryUpdaterIsEnabled = new RegistryQuery(Evsatix + "UpdaterEnabled");
        public static readonly RegistryQuery RegistryApplicationAlwaysOn = new RegistryQuery(Evsatix + "AlwaysOn");
        public static readonly RegistryQuery RegistryApplicationNormalDesktop = new RegistryQuery(Evsatix + "NormalDesktop");
        public static readonly RegistryQuery RegistryApplicationSamlEdge = new RegistryQuery(Evsatix + "SamlEdge");
        public static readonly RegistryQuery RegistryAutoUpdateRebootRequiredQuery = new RegistryQuery(Evsatix + "RebootRequired");
        public static readonly RegistryQuery RegistryApplicationInstallationDirectory = new RegistryQuery(Evsatix + "InstallDir");
        public static readonly RegistryQuery RegistryApplicationServiceExecutable = new RegistryQuery(Evsatix + "ServiceExecutable");
        public static readonly RegistryQuery RegistryApplicationUiExecutable = new RegistryQuery(Evsatix + "UiExecutable");
        public static readonly RegistryQuery RegistryPlapDll = new RegistryQuery(Evsatix + "PlapDll");
        public static readonly RegistryQuery RegistryDeviceId = new RegistryQuery(Evsatix + "DeviceId");

        /// <summary>
        /// The default value of Edge's App Paths key holds the full path of msedge.exe.
        /// </summary>
        public static readonly RegistryQuery RegistryEdgeLocation =
            new RegistryQuery("HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\App Paths\\msedge.exe\\");

        public static readonly RegistryQuery RegistryMachineGuid = new RegistryQuery("HKLM\\SOFTWARE\\Microsoft\\Cryptography\\MachineGuid");
        public static readonly RegistryQuery RegistryProductName = new RegistryQuery("HKLM\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ProductName");

        /// <summary>
        /// 1 on a Remote Desktop Session Host, where several users run their sessions at once.
        /// </summary>
        public static readonly RegistryQuery RegistryTerminalServerAppCompat = new RegistryQuery("HKLM\\SYSTEM\\CurrentControlSet\\Control\\Terminal Server\\TSAppCompat");

        public static readonly RegistryQuery[] RegistryFirewallProfiles =
        {
            new RegistryQuery("HKLM\\SYSTEM\\CurrentControlSet\\Services\\SharedAccess\\Parameters\\FirewallPolicy\\DomainProfile\\EnableFirewall"),
            new RegistryQuery("HKLM\\SYSTEM\\CurrentControlSet\\Services\\SharedAccess\\Parameters\\FirewallPolicy\\StandardProfile\\EnableFirewall"),
            new RegistryQuery("HKLM\\SYSTEM\\CurrentControlSet\\Services\\SharedAccess\\Parameters\\FirewallPolicy\\PublicProfile\\EnableFirewall")
        };
    }
}
