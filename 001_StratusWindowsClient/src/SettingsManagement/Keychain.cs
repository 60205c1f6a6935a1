using System;
using CredentialManagement;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Stratus.WindowsClient.SettingsManagement
{
    /// <summary>
    /// Wraps the Windows credential store. Static members use fixed "Evsatix:" targets, while
    /// instance members build targets from the prefix given to the constructor.
    /// </summary>
    public class Keychain
    {
        private const string CertificatePinName = "EvsatixCertificatePin";
        private readonly String _targetPrefix;

        public Keychain(string targetPrefix = "Evsatix:")
        {
            _targetPrefix = targetPrefix;
        }

        /// <summary>
        /// The password is saved exactly as given, so callers that want it encrypted must encrypt
        /// it first. An empty profileId gives the bare target "Evsatix:Credentials", which the
        /// service and legacy paths use.
        /// </summary>
        public static void StoreCredentials(Credentials clientCredentials, string profileId)
        {
            var (username, password) = clientCredentials;
            using var credential = new Credential
            {
                Type = CredentialType.Generic,
                PersistanceType = PersistanceType.LocalComputer,
                Username = username,
                Password = password,
                Target = "Evsatix:Credentials" + profileId
            };
            credential.Save();
        }

        /// <summary>
        ///     Gets credentials from a profile.
        /// </summary>
        public static Credentials GetCredentials(string profileId)
        {
            using var credential = new Credential
            {
                Type = CredentialType.Generic,
                PersistanceType = PersistanceType.LocalComputer,
                Target = "Evsatix:Credentials" + profileId
            };
            // Fields the store did not fill stay null and are mapped to empty strings below, so
            // callers always get non-null username and password.
            credential.Load();

            var username = "";
            if (credential.Username != null)
            {
                username = credential.Username;
            }

            var password = "";
            if (credential.Password != null)
            {
                password = credential.Password;
            }

            return new Credentials(username, password);
        }

        public static void RemoveCredentials(string profileId)
        {
            using var credential = new Credential
            {
                Type = CredentialType.Generic,
                PersistanceType = PersistanceType.LocalComputer,
                Target = "Evsatix:Credentials" + profileId
            };
            // The entry is loaded before Delete so the credential object refers to the stored
            // entry.
            credential.Load();
            credential.Delete();
        }

        /// <summary>
        /// The username is always the fixed CertificatePinName. Only the target, which is keyed by
        /// id, tells PINs apart.
        /// </summary>
        public static void StoreCertificatePin(string id, string data)
        {
            using var credential = new Credential
            {
                Type = CredentialType.Generic,
                PersistanceType = PersistanceType.LocalComputer,
                Username = CertificatePinName,
                Password = data,
                Target = "Evsatix:CertificatePin" + id
            };
            credential.Save();
        }

        public static string GetCertificatePin(string id)
        {
            using var credential = new Credential
            {
                Type = CredentialType.Generic,
                PersistanceType = PersistanceType.LocalComputer,
                Target = "Evsatix:CertificatePin" + id 
            };
            credential.Load();

            var password = "";
            if (credential.Password != null)
            {
                password = credential.Password;
            }

            return password;
        }

        public static void RemoveCertificatePin(string id)
        {
            using var credential = new Credential
            {
                Type = CredentialType.Generic,
                PersistanceType = PersistanceType.LocalComputer,
                Target = "Evsatix:CertificatePin" + id
            };
            credential.Load();
            credential.Delete();
        }

        /// <summary>
        /// The target is the instance prefix plus the key, for example "Evsatix:" + "ControllerUrl"
        /// gives "Evsatix:ControllerUrl".
        /// </summary>
        public void StoreCustomValue(string target, string value)
        {
            using var credential = new Credential
            {
                Type = CredentialType.Generic,
                PersistanceType = PersistanceType.LocalComputer,
                Password = value,
                Target = _targetPrefix + target
            };
            credential.Save();
        }

        /// <summary>
        /// Unlike the static getters, this returns credential.Password without substituting an
        /// empty string.
        /// </summary>
        public string GetCustomValue(string target)
        {
            using var credential = new Credential
            {
                Type = CredentialType.Generic,
                PersistanceType = PersistanceType.LocalComputer,
                Target = _targetPrefix + target
            };
            credential.Load();
            return credential.Password;
        }

        public void RemoveCustomValue(string target)
        {
            using var credential = new Credential
            {
                Type = CredentialType.Generic,
                PersistanceType = PersistanceType.LocalComputer,
                Target = _targetPrefix + target
            };
            credential.Load();
            credential.Delete();
        }

        /// <summary>
        /// The filter matches targets that start with the instance prefix plus oldPrefix. The
        /// Replace call swaps every occurrence of oldPrefix in the full target, not only the first.
        /// </summary>
        public void RenameKeys(string oldPrefix, string newPrefix)
        {
            using var credentialSet = new CredentialSet(_targetPrefix + oldPrefix + "*");
            credentialSet.Load();
            foreach(var credential in credentialSet)
            {
                var newTarget = credential.Target.Replace(oldPrefix, newPrefix);
                Log.Info($"Renaming credential '${credential.Target}' to '${newTarget}'.");
                // The old entry is deleted before the target is changed and saved again, so each
                // credential ends up only under its new name.
                credential.Delete();
                credential.Target = newTarget;
                credential.Save();
            }

        }

        /// <summary>
        /// This removes only entries under the instance prefix. Credentials and PINs stored by the
        /// static members are removed only if their "Evsatix:" targets fall under that prefix.
        /// </summary>
        public void Wipe()
        {
            using var set = new CredentialSet(_targetPrefix + "*");
            set.Load();
            foreach (var credential in set)
            {
                credential.Delete();
            }
        }
    }
}
