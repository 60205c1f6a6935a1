/*
 * Base for a single versioned migration, identified by Id, whose two phases each gather tasks from
 * overridable hooks and block until they finish. PreMigration and PostMigration pick the
 * application or system hook by MigrateType, always add the shared hook's tasks, and wait on all
 * of them. Every hook returns an empty list unless overridden.
 */
using Shared.Debug;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Stratus.WindowsClient.Migration
{
    /// <summary>
    /// This migration template can be implemented to make any file migrations to the
    /// file system for upgrades to make sure that configuration and keys are still valid.
    /// </summary>
    public abstract class MigrationTemplate : IMigration
    {
        /// <summary>
        /// MigrationShared compares this against the stored last-applied value to decide whether
        /// this migration runs.
        /// </summary>
        public int Id { get; }

        protected MigrationTemplate(int id)
        {
            Id = id;
        }

        public void PreMigration(MigrateType migrateType)
        {
            Log.Debug($"Starting pre-migration tasks for '{Id}'");

            var tasks = new List<Task>();
            // Only Application and System have hooks; any other MigrateType value runs just the
            // shared tasks.
            switch (migrateType)
            {
                case MigrateType.Application:
                    tasks.AddRange(PreMigrationApplication());
                    break;
                case MigrateType.System:
                    tasks.AddRange(PreMigrationSystem());
                    break;
            }

            tasks.AddRange(PreMigrationShared());

            // WaitAll only waits, so hooks must return tasks that are already started. If any task
            // fails, an AggregateException is thrown after all finish, and the caller records no
            // progress.
            Task.WaitAll(tasks.ToArray());
        }

        public void PostMigration(MigrateType migrateType)
        {
            Log.Debug($"Starting post-migration tasks for '{Id}'");

            var tasks = new List<Task>();
            switch (migrateType)
            {
                case MigrateType.Application:
                    tasks.AddRange(PostMigrationApplication());
                    break;
                case MigrateType.System:
                    tasks.AddRange(PostMigrationSystem());
                    break;
            }

            tasks.AddRange(PostMigrationShared());

            Task.WaitAll(tasks.ToArray());
        }

        /// <summary>
        /// Each default returns a new empty list, so a subclass overrides only the phases it uses.
        /// </summary>
        public virtual IEnumerable<Task> PreMigrationShared()
        {
            return new List<Task>();
        }

        public virtual IEnumerable<Task> PreMigrationApplication()
        {
            return new List<Task>();
        }

        public virtual IEnumerable<Task> PreMigrationSystem()
        {
            return new List<Task>();
        }

        public virtual IEnumerable<Task> PostMigrationShared()
        {
            return new List<Task>();
        }

        public virtual IEnumerable<Task> PostMigrationSystem()
        {
            return new List<Task>();
        }

        public virtual IEnumerable<Task> PostMigrationApplication()
        {
            return new List<Task>();
        }
    }
}
