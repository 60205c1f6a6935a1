/*
 * Applies an ordered list of versioned migrations in two phases, and provides helpers those
 * migrations use to move certificates, Windows credentials and config paths. RunMigrationPre and
 * RunMigrationPost share one loop. It reads a stored last-applied Id from SettingsManager, runs
 * each newer migration's phase, then writes back the Id of the last one applied, so each phase
 * keeps its own progress. The helpers write to the new location first and remove the old data only
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using CredentialManagement;
using Microsoft.Win32;
using Shared.Debug;
using Stratus.WindowsClient.Migration.Files;
using Stratus.WindowsClient.SettingsManagement;
using Windows.Shared.SettingsManagement;

namespace Stratus.WindowsClient.Migration
{
    /// <summary>
    /// Used to handle shared migrations between client and PLAP.
    /// </summary>
    public static class MigrationShared
    {
        /// <summary>
        /// Set once at type initialisation. Its order is the order migrations run in, and
        /// RunMigration stores the Id of the last one run, not the largest.
        /// </summary>
        private static readonly List<MigrationTemplate> Migrations;

        static MigrationShared()
        {
            var migrations = new List<MigrationTemplate>();

            migrations.Add(new MigrateLegacy());
            migrations.Add(new Migrate20210615());
            migrations.Add(new Migrate20210621());

            Migrations = migrations;
        }

        public static void RunMigrationPre(MigrateType type)
        {
            RunMigration(SettingsManager.LastPreMigration,
                migration => { migration.PreMigration(type); },
                lastRun => { SettingsManager.LastPreMigration = lastRun; });
        }

        public static void RunMigrationPost(MigrateType type)
        {
            RunMigration(SettingsManager.LastPostMigration,
                migration => { migration.PostMigration(type); },
                lastRun => { SettingsManager.LastPostMigration = lastRun; });
        }

        /// <summary>
        /// Skips every migration whose Id is at most lastMigration and runs the rest in list order;
        /// for example, a stored value of 5 with Ids 3, 7 and 9 runs 7 then 9 and stores 9. If
        /// nothing is newer, lastRun stays -1 and storeRun is not called, so the setting is left as
        /// it was. If runMigration throws, the exception leaves the loop before storeRun, so this
        /// call records no progress.
        /// </summary>
        private static void RunMigration(int lastMigration, Action<MigrationTemplate> runMigration, Action<int> storeRun)
        {
            var lastRun = -1;

            Migrations.ForEach(migration =>
            {
                if (migration.Id <= lastMigration)
                    return;

                Log.Info($"Apply migration file '{migration.Id}'");
                runMigration(migration);
                lastRun = migration.Id;
            });

            if (lastRun != -1)
                storeRun(lastRun);
        }

        public static void MigrateCertificateFolder(string key, string currentName, string newName)
        {
            Log.Debug("Migrate certificate folders");
            var registryQuery = new RegistryQuery(key);

            // The registry key marks the migration as still pending; without it the method returns
            // and touches no certificate store.
            if (!RegistryManager.RegKeyExists(registryQuery))
                return;

            var currentStore = new X509Store(currentName, StoreLocation.CurrentUser);
            var newStore     = new X509Store(newName, StoreLocation.CurrentUser);

            try
            {
                currentStore.Open(OpenFlags.ReadWrite);
                // The collection is taken once, so the same certificates are added to the new
                // store and then removed from the old one.
                var certificates = currentStore.Certificates;
                newStore.Open(OpenFlags.ReadWrite);
                newStore.AddRange(certificates);
                newStore.Close();

                // Removal and the registry key deletion happen only after the copy succeeded. On
                // any exception a warning is logged and the key stays, so a later call tries
                // again.
                currentStore.RemoveRange(certificates);
                currentStore.Close();
                RegistryManager.RemoveRegSubkey(registryQuery);
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to migrate certificate folder. '{e.Message}'");
            }
        }

        public static void MigrateKeychainTarget(string oldName, string newName)
        {
            Log.Debug("Migrate keychain");

            // The trailing wildcard loads every credential whose target starts with oldName.
            using (var credentialSet = new CredentialSet(oldName + "*"))
            {
                credentialSet.Load();

                Parallel.ForEach(credentialSet, (credential, state) =>
                {
                    // Replace swaps every occurrence; for example, oldName A and target A:user
                    // give B:user.
                    var target = credential.Target.Replace(oldName, newName);

                    Log.Info($"Renaming credential '${credential.Target}' to '${target}'.");

                    // The copy is saved before the original is deleted, so a failed save leaves
                    // the old credential in place. Exceptions from the parallel bodies surface as
                    // an AggregateException.
                    using (var newCredential = CloneCredential(credential, target))
                    {
                        newCredential.Save();
                    }

                    credential.Delete();
                });
            }
        }

        public static void MigrateCredentials(string oldName, string newName)
        {
            using (var credentials = new Credential { Target = oldName })
            {
                // A missing old target makes this a no-op, so repeated calls after a successful
                // move do nothing.
                if (!credentials.Exists())
                    return;

                credentials.Load();
                var username = credentials.Username;
                var decrypted = credentials.Password;
                // The stored password is read as plain text and written to the new target
                // encrypted with SecureStorage and the credentials entropy.
                var encrypted = SecureStorage.Encrypt(decrypted, SecureStorage.CredentialsEntropy);

                using (var newCredentials = new Credential
                {
                    Type = CredentialType.Generic,
                    PersistanceType = PersistanceType.LocalComputer,
                    Username = username,
                    Password = encrypted,
                    Target = newName

                })
                {
                    newCredentials.Save();
                    // The old entry is deleted only after the new one has been saved.
                    credentials.Delete();
                }
            }
        }

        /// <summary>
        /// Copies description, passwords, persistence, type and user name into a new credential
        /// that has the given target; the caller disposes it.
        /// </summary>
        private static Credential CloneCredential(Credential original, string target)
        {
            return new Credential()
            {
                Description = original.Description,
                Password = original.Password,
                PersistanceType = original.PersistanceType,
                SecurePassword = original.SecurePassword,
                Target = target,
                Type = original.Type,
                Username = original.Username
            };
        }

        /// <summary>
        /// Returns the config file path for the user level. When loading throws
        /// ConfigurationException, as for a malformed file, the file name carried by the exception
        /// is returned instead.
        /// </summary>
        public static string GetDefaultExeConfigPath(ConfigurationUserLevel userLevel)
        {
            try
            {
                var config = ConfigurationManager.OpenExeConfiguration(userLevel);
                return config.FilePath;
            }
            catch (ConfigurationException e)
            {
                return e.Filename;
            }
        }
    }
}
