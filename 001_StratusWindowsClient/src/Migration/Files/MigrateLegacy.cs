using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Threading.Tasks;
using Shared.Debug;
using Shared.Utility;
using Stratus.WindowsClient.WindowsShared.Filesystem;
using Windows.Shared.Logs;
using Windows.Shared.Resources;
using Windows.Shared.SettingsManagement;

namespace Stratus.WindowsClient.Migration.Files
{
    /// <summary>
    /// Moves the per-user configuration left by the older build into the location expected by the
    /// current runtime.
    /// </summary>
    internal class MigrateLegacy : MigrationTemplate
    {
        public MigrateLegacy()
            : base(MigrationIdentifier.MigrationLegacy)
        {
        }

        /// <summary>
        /// Runs once at system level before migration, so the configuration is in place before
        /// anything reads it.
        /// </summary>
        public override IEnumerable<Task> PreMigrationSystem()
        {
            var tasks = new List<Task>();
            tasks.Add(Task.Run(MoveEvsaTixConfigFromNetFrameworkToNetCoreAndChangeConfigCompanyName));
            return tasks;
        }

        /// <summary>
        /// The three shared moves are independent of each other, so each runs as its own task.
        /// </summary>
        public override IEnumerable<Task> PostMigrationShared()
        {
            var tasks = new List<Task>();
            tasks.Add(Task.Run(() => MigrationShared.MigrateCertificateFolder("HKCU\\Software\\Microsoft\\SystemCertificates\\Torlavio\\", "TorlaVio", "EvsaTix")));
            tasks.Add(Task.Run(() => MigrationShared.MigrateKeychainTarget("EvsaTixXDP:", "EvsaTixSDP:")));
            tasks.Add(Task.Run(() => MigrationShared.MigrateCredentials("EvsaTix", "Evsatix:Credentials")));
            return tasks;
        }

        private static void MoveEvsaTixConfigFromNetFrameworkToNetCoreAndChangeConfigCompanyName()
        {
            Log.Debug("Migrating EvsaTix config from '.NET Framework' to '.NET Core' and changing company name.");

            // The target is two levels above the default exe config file, so the whole company
            // folder tree is copied as one unit.
            var configPath = MigrationShared.GetDefaultExeConfigPath(ConfigurationUserLevel.PerUserRoamingAndLocal);
            var toPath = new DirectoryInfo(configPath).Parent?.Parent;
            if (toPath == null)
            {
                Log.Error($"Invalid config file path '{configPath}'");
                return;
            }

            // Any existing target folder is treated as already migrated, so newer settings are
            // never overwritten.
            if (Directory.Exists(toPath.FullName))
            {
                Log.Debug("Configuration already exists, skipping migration");
                return;
            }

            var appDataToMigrate = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Eldemex_Technologies,_Inc");
            if (!Directory.Exists(appDataToMigrate))
            {
                Log.Debug("Nothing to migrate.");
                return;
            }

            var targetPath = toPath.FullName;
            List<DirectoryInfo> directories;
            try
            {
                Log.Debug("Find migration directories");
                directories = new List<DirectoryInfo>(new DirectoryInfo(appDataToMigrate).GetDirectories());
            }
            catch (DirectoryNotFoundException)
            {
                // The folder can disappear between the existence check and the listing, and that
                // means there is nothing to migrate.
                return;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is UnauthorizedAccessException)
            {
                Log.Warn($"Unable to retrieve directories during migration. '{ex.Message}'");
                return;
            }

            if (directories.Count == 0)
            {
                Log.Debug("No directories to migrate found");
                return;
            }

            Version maxVersion = null;
            DirectoryInfo maxDirectory = null;
            foreach (var dir in directories)
            {
                var dirPath = dir.FullName;
                try
                {
                    // Only service folders with this prefix are considered; every other folder is
                    // skipped.
                    if (!dir.Name.StartsWith("EvsaTix_SDP_Service"))
                    {
                        continue;
                    }
                    var subDirs = dir.GetDirectories();

                    // Picks the highest version folder, so the newest installed build's settings
                    // win. For example, 1.2 beats 1.10 only if the helper compares by version.
                    var versionDir = DirectoryExt.GetMaxVersionInDirs(subDirs);
                    if (versionDir == null)
                    {
                        continue;
                    }

                    // A name the helper accepts but Version cannot parse throws ArgumentException,
                    // which the catch below handles. The failing folder is skipped, not the whole
                    // run.
                    var version = new Version(versionDir.Name);
                    if (maxVersion == null || version > maxVersion)
                    {
                        maxVersion = version;
                        maxDirectory = versionDir;
                    }
                }
                catch (Exception ex) when (ex is ArgumentException || ex is UnauthorizedAccessException)
                {
                    Log.Warn($"Directory '{dirPath}' failed to migrate '{ex.StackTrace}'");
                }
            }

            if (maxDirectory == null)
            {
                Log.Debug("Unable to migrate client configuration - no version folder found");
                return;
            }

            // The parent of the version folder is copied, so all versions under the winning
            // service folder move together.
            var maxDirectoryPath = maxDirectory?.Parent?.FullName;
            if (string.IsNullOrEmpty(maxDirectoryPath))
            {
                Log.Debug("Unable to migrate client configuration - invalid version directory ");
                return;
            }
            // The legacy tree is deleted only after a full copy, so a failed copy leaves the
            // source in place.
            if (!DirectoryExt.CopyFolder(maxDirectoryPath, targetPath))
            {
                Log.Warn("Client configuration was not fully copied, keeping old folder");
                return;
            }
            Filesystem.RemoveFolder(appDataToMigrate);
        }
    }
}
