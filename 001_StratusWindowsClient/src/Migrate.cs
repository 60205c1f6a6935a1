using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using CredentialManagement;
using Stratus.WindowsClient.SettingsManagement;
using Windows.Shared.SettingsManagement;

namespace Stratus.WindowsClient
{
    public enum MigrateType
    {
        Application,
        System
    }

    /// <summary>
    /// Upgrade steps that run once. Each step logs its own failures where it can, so an error in
    /// one step does not stop the others.
    /// </summary>
    internal static class Migrate
    {
        private static bool _copyFailed;
        internal static void PreMigration(MigrateType migrateType)
        {
            Shared.Debug.Log.Debug("Starting pre-migration tasks");

            // The steps touch separate stores (config folder, certificate store, credential
            // targets), so they run in parallel and the method returns only when all of them have
            // finished.
            var migrationTasks = new List<Task>();
            switch (migrateType)
            {
                case MigrateType.Application:
                    // Only the Application run moves the per-user config folder. The certificate
                    // and keychain steps below run for both types.
                    migrationTasks.Add(Task.Run(MoveEvsaTixConfigFromNetFrameworkToNetCoreAndChangeConfigCompanyName));
                    break;
                case MigrateType.System:
                    break;
            }

            migrationTasks.Add(Task.Run(MigrateCertificateFolderFromTorlavioToEvsaTix));
            migrationTasks.Add(Task.Run(MigrateKeychainTargetToEldemex));

            Task.WaitAll(migrationTasks.ToArray());
        }

        internal static void PostMigration(MigrateType migrateType)
        {
            Shared.Debug.Log.Debug("Starting post-migration tasks");

            var migrationTasks = new List<Task>();
            switch (migrateType)
            {
                case MigrateType.Application:
                    break;
                case MigrateType.System:
                    break;
            }

            // This step stores the legacy login under a new target and encrypts it. It runs after
            // the keychain rename in PreMigration.
            migrationTasks.Add(Task.Run(MigrateCredentialsEvsatix));

            Task.WaitAll(migrationTasks.ToArray());
        }

        /// <summary>
        ///     Migrates the EvsaTix config from (.NET Framework) to (.NET Core) and change company name.
        /// </summary>
        private static void MoveEvsaTixConfigFromNetFrameworkToNetCoreAndChangeConfigCompanyName()
        {
            Shared.Debug.Log.Debug("Migrating EvsaTix config from '.NET Framework' to '.NET Core' and changing company name.");

            var sourceConfigFilePath = GetDefaultExeConfigPath(ConfigurationUserLevel.PerUserRoaming);
            // Two levels up from the roaming user.config file is the company folder. If that
            // folder already exists, the migration is treated as done.
            var newEvsaTixPath = new DirectoryInfo(sourceConfigFilePath).Parent?.Parent;
            if (newEvsaTixPath == null)
            {
                Shared.Debug.Log.Error($"Invalid config file path '{sourceConfigFilePath}'");
                return;
            }

            // Already migrated
            if (Directory.Exists(newEvsaTixPath.FullName))
            {
                Shared.Debug.Log.Debug("Configuration already exists, skipping migration");
                return;
            }

            // The old settings live under LocalApplicationData, while the new path is roaming, so
            // the files change location as well as folder name.
            var oldEvsaTixPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Eldemex_Technologies,_Inc");
            if (!Directory.Exists(oldEvsaTixPath))
            {
                Shared.Debug.Log.Debug("Nothing to migrate.");
                return;
            }

            var destConfigFilePath = newEvsaTixPath.FullName;
            List<DirectoryInfo> directories;
            try
            {
                Shared.Debug.Log.Debug("Find migration directories");
                directories = new List<DirectoryInfo>(new DirectoryInfo(oldEvsaTixPath).GetDirectories());
            }
            catch (DirectoryNotFoundException)
            {
                return;
            }
            catch (Exception exception) when (exception is ArgumentException || exception is UnauthorizedAccessException)
            {
                Shared.Debug.Log.Warn($"Unable to retrieve directories during migration. '{exception.Message}'");
                return;
            }

            if (directories.Count == 0)
            {
                Shared.Debug.Log.Debug("No directories to migrate found");
                return;
            }

            Version highestVersion = null;
            DirectoryInfo versionDir = null;

            foreach (var dir in directories)
            {
                var dirName = dir.FullName;

                try
                {
                    // Only folders with this prefix hold versioned settings. Anything else in the
                    // old company folder is ignored.
                    if (!dir.Name.StartsWith("EvsaTix_SDP_Service")) // Only get these version folders
                        continue;

                    // Get latest version inside directory (x.y.z)
                    var versionDirs = dir.GetDirectories();
                    var maxVersionInDir = GetMaxVersionInDirs(versionDirs);
                    if (maxVersionInDir == null)
                        continue;

                    // GetMaxVersionInDirs returns only names that Version.TryParse accepted, so
                    // this constructor gets a valid version string.
                    var versionDirVersion = new Version(maxVersionInDir.Name);
                    if (highestVersion == null || versionDirVersion > highestVersion)
                    {
                        highestVersion = versionDirVersion;
                        versionDir = maxVersionInDir;
                    }
                }
                catch (Exception exception) when (exception is ArgumentException || exception is UnauthorizedAccessException)
                {
                    Shared.Debug.Log.Warn($"Directory '{dirName}' failed to migrate '{exception.StackTrace}'");
                    continue;
                }
            }

            if (versionDir == null)
            {
                Shared.Debug.Log.Debug("Unable to migrate client configuration - no version folder found");
                return;
            }

            // The copy takes the parent of the newest version folder, so every version folder
            // under the same service folder is copied along with it.
            var sourceDir = versionDir?.Parent?.FullName;
            if (string.IsNullOrEmpty(sourceDir))
            {
                Shared.Debug.Log.Debug("Unable to migrate client configuration - invalid version directory ");
                return;
            }

            // Copy contents of latest version directory
            _copyFailed = false;
            CopyFolder(sourceDir, destConfigFilePath);
            if (_copyFailed)
            {
                Shared.Debug.Log.Warn("Client configuration was not fully copied, keeping old folder");
                return;
            }

            // Remove old folder
            Shared.Utility.Filesystem.RemoveFolder(oldEvsaTixPath);
        }

        /// <summary>
        /// Returns the subfolder with the highest version name, or null if no name parses. For
        /// example, "1.2.10" beats "1.2.9", and "tmp" is skipped.
        /// </summary>
        public static DirectoryInfo GetMaxVersionInDirs(IEnumerable<DirectoryInfo> directories)
        {
            Version versionNumber = null;
            DirectoryInfo latestDirectory = null;
            foreach (var directory in directories)
            {
                if (!Version.TryParse(directory.Name, out var tempVersion))
                    continue;

                // While versionNumber is null, comparing a parsed Version with null is false, so
                // the first parsed folder is always taken.
                if (tempVersion <= versionNumber)
                    continue;

                versionNumber = tempVersion;
                latestDirectory = directory;
            }

            return latestDirectory;
        }

        private static string GetDefaultExeConfigPath(ConfigurationUserLevel userLevel)
        {
            try
            {
                var config = ConfigurationManager.OpenExeConfiguration(userLevel);
                return config.FilePath;
            }
            catch (ConfigurationException exception)
            {
                // If the config file is broken, the exception still carries the path, so the
                // migration can locate the folder without a readable config.
                return exception.Filename;
            }
        }

        /// <summary>
        /// Copies the tree recursively. Each failure is logged and skipped, so one unreadable file
        /// or folder does not stop the rest of the copy.
        /// </summary>
        private static void CopyFolder(string sourceDir, string targetDir)
        {
            try
            {
                Directory.CreateDirectory(targetDir);
            }
            catch (Exception exception)
            {
                Shared.Debug.Log.Dump($"Error copying folder '{exception.Message}'");
                _copyFailed = true;
                return;
            }

            foreach (var file in Directory.GetFiles(sourceDir))
            {
                try
                {
                    // File.Copy without overwrite throws if the target file already exists. That
                    // file is then left as it is and only logged.
                    File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)));
                }
                catch (Exception exception)
                {
                    Shared.Debug.Log.Dump($"Error copying file '{exception.Message}'");
                    _copyFailed = true;
                }
            }

            foreach (var directory in Directory.GetDirectories(sourceDir))
            {
                try
                {
                    CopyFolder(directory, Path.Combine(targetDir, Path.GetFileName(directory)));
                }
                catch (Exception exception)
                {
                    Shared.Debug.Log.Dump($"Error copying folder '{exception.Message}'");
                    _copyFailed = true;
                }
            }
        }
        /// <summary>
        ///     In old versions we stored certificates under the certificate store named "Torlavio" this function migrates them to the "EvsaTix"
        /// </summary>
        private static void MigrateCertificateFolderFromTorlavioToEvsaTix()
        {
            Shared.Debug.Log.Debug("Migrate certificate folders");

            var oldRegkey = new RegistryQuery(@"HKCU\Software\Microsoft\SystemCertificates\Torlavio\");
            // The store name exists under this registry key only if the old store was ever
            // created. Without this check, opening it read-write would create an empty store.
            if (!RegistryManager.RegKeyExists(oldRegkey))
                return; // Nothing to migrate

            var oldCertificateStorage = new X509Store("Torlavio", StoreLocation.CurrentUser);
            var newCertificateStorage = new X509Store("EvsaTix", StoreLocation.CurrentUser);

            try
            {
                oldCertificateStorage.Open(OpenFlags.ReadWrite);
                newCertificateStorage.Open(OpenFlags.ReadWrite);

                // Certificates are added to the new store before they are removed from the old
                // one. If adding throws, the old store is left untouched.
                newCertificateStorage.AddRange(oldCertificateStorage.Certificates);
                newCertificateStorage.Close();

                oldCertificateStorage.RemoveRange(oldCertificateStorage.Certificates);
                oldCertificateStorage.Close();

                // The registry key is removed only after both stores succeeded, so a failed run is
                // retried on the next upgrade.
                RegistryManager.RemoveRegSubkey(oldRegkey);
            }
            catch (Exception exception)
            {
                Shared.Debug.Log.Warn($"Failed to migrate certificate folder. '{exception.Message}'");
            }
        }

        private static void MigrateKeychainTargetToEldemex()
        {
            MigrateKeychainTarget("EvsaTixXDP:", "EvsaTixSDP:");
        }

        private static void MigrateKeychainTarget(string oldName, string newName)
        {
            Shared.Debug.Log.Debug("Migrate keychain");

            // The trailing "*" matches every target that starts with oldName.
            using (var credentials = new CredentialSet($"{oldName}*"))
            {
                credentials.Load();
                Parallel.ForEach(credentials, (credential, state) =>
                {
                    // Replace swaps every occurrence of oldName in the target, not just the
                    // prefix.
                    var newTarget = credential.Target.Replace(oldName, newName);
                    Shared.Debug.Log.Info($"Renaming credential '{credential.Target}' to '{newTarget}'.");

                    // The clone is saved before the original is deleted. If saving throws, the old
                    // credential is kept.
                    using (var clonedCredential = CloneCredential(credential, newTarget))
                        clonedCredential.Save();
                    credential.Delete();
                });
            }
        }

        private static Credential CloneCredential(Credential original, string target)
        {
            // Copied into a local first. The remaining properties are copied straight from the
            // original.
            var persistanceType = original.PersistanceType;
            return new Credential
            {
                Description = original.Description,
                Password = original.Password,
                PersistanceType = persistanceType,
                SecurePassword = original.SecurePassword,
                Target = target,
                Type = original.Type,
                Username = original.Username
            };
        }

        /*
         * Migrate old Keychain - legacy SDP
         */
        private static void MigrateCredentialsEvsatix()
        {
            // Legacy single login stored in plain text under this target. If it is missing, the
            // method just disposes and exits.
            var credential = new Credential { Target = "EvsaTix" };
            if (!credential.Exists())
            {
                credential.Dispose();
                return;
            }

            credential.Load();

            var username = credential.Username;
            var password = credential.Password;

            /*
             * Migrate it - encrypt the password that is stored in keychain
             */
            var encryptedPassword = SecureStorage.Encrypt(password, SecureStorage.CredentialsEntropy);
            var transformedCredential = new Credential
            {
                Type = CredentialType.Generic,
                PersistanceType = PersistanceType.LocalComputer,
                Username = username,
                Password = encryptedPassword,
                Target = "Evsatix:Credentials"
            };

            // The old credential is deleted only after the encrypted copy is saved. If Save
            // throws, the plain login survives for a later run.
            using (transformedCredential)
            {
                transformedCredential.Save();

                // Delete the old one
                credential.Delete();
            }
        }
    }
}
