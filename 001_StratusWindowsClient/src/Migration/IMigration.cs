using System.Collections.Generic;
using System.Threading.Tasks;

namespace Stratus.WindowsClient.Migration {
    /// <summary>
    /// Id identifies a migration. Each phase returns tasks to run for the shared, system or
    /// application scope.
    /// </summary>
    public interface IMigration {
        public int Id { get; }
        IEnumerable<Task> PreMigrationShared();
        IEnumerable<Task> PreMigrationSystem();
        IEnumerable<Task> PreMigrationApplication();

        IEnumerable<Task> PostMigrationShared();
        IEnumerable<Task> PostMigrationSystem();
        IEnumerable<Task> PostMigrationApplication();
    }
}
