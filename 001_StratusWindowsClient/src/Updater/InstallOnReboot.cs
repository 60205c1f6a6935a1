using System.IO;
using Shared.Debug;
using Shared.Utility;
using Windows.Shared.Resources;
using Windows.Shared.SettingsManagement;
using Windows.Shared.Service;

namespace Stratus.WindowsClient.Updater
{
    public static class InstallOnReboot
    {
        private const string ServiceName = "evsatixdriver";
        private const string ServiceDisplayName = "Evsatix SDP Driver Control";
        private const string ServiceDependency = "depend= \"{0}\"";
        private const string ServiceDescription = "\"Evsatix SDP Driver Control for managing Evsatix SDP Gateway connections and configuring OS using the virtual network adapter.\"";
        private const string ServiceFailureArguments = "reset= 30 actions= restart/5000";
        private const string LegacyName = "cxdriver";

        /// <summary>
        /// Runs only when the reboot-required flag equals 1. Every failure returns with the flag
        /// unchanged, so the install is tried again on the next run.
        /// </summary>
        public static void Install()
        {
            var rebootPending = RegistryManager.ReadRegValueInt(RegistryQueries.RegistryAutoUpdateRebootRequiredQuery) == 1;

            if (!rebootPending)
            {
                Log.Info("Installation is not required");
                return;
            }

            var installDir = RegistryManager.ReadRegValue(RegistryQueries.RegistryApplicationInstallationDirectory);
            if (string.IsNullOrEmpty(installDir))
            {
                Log.Info($"Installdir '{installDir}' empty");
                return;
            }
            Log.Info("Running installation after reboot");

            CleanUpTempInstallationDirs(installDir);

            // The path is quoted because installDir may contain spaces, and the same quoted string
            // is used in the service dependency.
            var driverPath = $"\"{Path.Join(installDir, "Driver", "evsatix-driver.exe")}\"";
            if (!ServiceTools.InstallAndStartService(LegacyName, ServiceName, ServiceDisplayName, driverPath))
            {
                Log.Warn($"Failed to install driver using path '{driverPath}'");
                return;
            }

            // Because of short-circuit evaluation, the description is only set if setting the
            // recovery options succeeded.
            if (!ServiceTools.SetRecoveryOptions(ServiceName, ServiceFailureArguments) || !ServiceTools.SetDescription(ServiceName, ServiceDescription))
            {
                return;
            }

            if (!ServiceTools.SetDependency(ServiceName, string.Format(ServiceDependency, driverPath)))
            {
                return;
            }

            var ssoDll = Path.Join(installDir, "service", "Evsatix SSO.dll");
            if (!RegistryManager.WriteRegValue(RegistryQueries.RegistryPlapDll, ssoDll))
            {
                Log.Warn($"Failed to register SSO DLL using path '{ssoDll}'");
                return;
            }

            Log.Info("Installation finished");
            
            // The flag is cleared last, only after every step has succeeded.
            RegistryManager.WriteRegValue(RegistryQueries.RegistryAutoUpdateRebootRequiredQuery, 0);
        }

        private static void CleanUpTempInstallationDirs(string installDir)
        {
            var tempDir = Path.Combine(installDir, ".cleanup");
            if (!Directory.Exists(tempDir))
            {
                Log.Info("No cleanup dir");
                return;
            }
            Log.Info("Removing .cleanup folder");
            Filesystem.RemoveFolder(tempDir);
        }
    }
}
