using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Debug;
using Windows.Shared.Logs;
using Windows.Shared.SettingsManagement;

namespace Stratus.WindowsClient.Migration.Files
{
    /// <summary>
    /// Copies the log level from the old registry key to the new one for the shared post-migration
    /// step.
    /// </summary>
    internal class Migrate20210621 : MigrationTemplate
    {
        public Migrate20210621()
            : base(MigrationIdentifier.Migration20210621)
        {
        }

        public override IEnumerable<Task> PostMigrationShared()
        {
            var tasks = new List<Task>();
            tasks.Add(Task.Run(MigrateLogLevel));
            return tasks;
        }

        private static void MigrateLogLevel()
        {
            // Whatever this read returns is written to the new key unchanged; no check is made on
            // it here.
            string xdpMsLogLevel = RegistryManager.ReadRegValue(new RegistryQuery("HKLM\\Software\\Evsatix\\Full\\LogLevel"));
            RegistryManager.WriteRegValue(new RegistryQuery("HKLM\\Software\\Evsatix\\LogLevel"), xdpMsLogLevel);           
        }
    }
}
