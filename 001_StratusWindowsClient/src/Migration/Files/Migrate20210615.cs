using System.Collections.Generic;
using System.Threading.Tasks;

namespace Stratus.WindowsClient.Migration.Files
{
    internal class Migrate20210615 : MigrationTemplate
    {
        public Migrate20210615() : base(1)
        {
        }

        /// <summary>
        /// Both moves run as parallel tasks. PostMigration waits for all of them before this
        /// migration's Id can be stored.
        /// </summary>
        public override IEnumerable<Task> PostMigrationShared()
        {
            var tasks = new List<Task>();

            tasks.Add(Task.Run(() => MigrationShared.MigrateCertificateFolder("HKCU\\Software\\Microsoft\\SystemCertificates\\EvsaTix\\", "EvsaTix", "Evsatix")));
            tasks.Add(Task.Run(() => MigrationShared.MigrateKeychainTarget("EvsaTixSDP:", "Evsatix:")));

            return tasks;
        }
    }
}
