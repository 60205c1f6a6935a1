using System;
using System.Linq;
using System.ServiceProcess;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Debug;
using Windows.Shared.SettingsManagement;

namespace Stratus.WindowsClient.SystemInformation
{
    /// <summary>
    /// Adds the Windows services and the registry to the file and process claims.
    /// </summary>
    public class OnDemandClaimProvider : DefaultOnDemandClaimProvider
    {
        public override bool ServiceRunning(string serviceName)
        {
            return GetServices().Any(service => string.Equals(service.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase)
                                                && service.Status == ServiceControllerStatus.Running);
        }

        public override ComparableList ServiceList()
        {
            return new ComparableList(GetServices().Select(service => service.ServiceName));
        }

        /// <summary>
        /// The path names a value ("HKLM\Software\Key\Value"); a trailing '\' asks for the key itself.
        /// </summary>
        public override bool RegExists(string path)
        {
            return RegistryManager.RegKeyExists(new RegistryQuery(path));
        }

        public override string RegQuery(string path)
        {
            return RegistryManager.ReadRegValue(new RegistryQuery(path));
        }

        private static ServiceController[] GetServices()
        {
            try
            {
                return ServiceController.GetServices();
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to list the services: '{e.Message}'");
                return new ServiceController[0];
            }
        }
    }
}
