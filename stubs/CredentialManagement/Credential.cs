// Stand-in for the CredentialManagement library (Windows Credential Manager); see CredentialStore.cs.
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace CredentialManagement
{
    /// <summary>
    /// One stored secret, found by its target and type.
    /// </summary>
    public class Credential : IDisposable
    {
        public string Target { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Description { get; set; }
        public CredentialType Type { get; set; } = CredentialType.Generic;
        public PersistanceType PersistanceType { get; set; } = PersistanceType.LocalComputer;

        /// <summary>
        /// The password as a read-only SecureString; setting it sets Password.
        /// </summary>
        public SecureString SecurePassword
        {
            get
            {
                if (Password == null)
                {
                    return null;
                }

                var secure = new SecureString();
                foreach (var c in Password)
                {
                    secure.AppendChar(c);
                }
                secure.MakeReadOnly();
                return secure;
            }
            set
            {
                if (value == null)
                {
                    Password = null;
                    return;
                }

                var pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
                try
                {
                    Password = Marshal.PtrToStringUni(pointer);
                }
                finally
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(pointer);
                }
            }
        }

        /// <summary>
        /// Stores the credential, replacing one with the same target and type.
        /// </summary>
        public bool Save()
        {
            CheckTarget();
            CredentialStore.Update(entries =>
            {
                entries.RemoveAll(Matches);
                entries.Add(new CredentialStore.Entry(Target, Type, PersistanceType, Username, Password, Description));
            });
            return true;
        }

        /// <summary>
        /// Fills the fields from the stored credential; false, with the fields unchanged, when there
        /// is none.
        /// </summary>
        public bool Load()
        {
            CheckTarget();
            var entry = CredentialStore.Read().Find(Matches);
            if (entry == null)
            {
                return false;
            }

            CopyFrom(entry);
            return true;
        }

        public bool Exists()
        {
            CheckTarget();
            return CredentialStore.Read().Exists(Matches);
        }

        public bool Delete()
        {
            CheckTarget();
            var removed = 0;
            CredentialStore.Update(entries => removed = entries.RemoveAll(Matches));
            return removed > 0;
        }

        public void Dispose()
        {
            Password = null;
        }

        internal void CopyFrom(CredentialStore.Entry entry)
        {
            Target = entry.Target;
            Type = entry.Type;
            PersistanceType = entry.PersistanceType;
            Username = entry.Username;
            Password = entry.Password;
            Description = entry.Description;
        }

        private bool Matches(CredentialStore.Entry entry) => entry.Target == Target && entry.Type == Type;

        private void CheckTarget()
        {
            if (string.IsNullOrEmpty(Target))
            {
                throw new InvalidOperationException("Target must be set.");
            }
        }
    }
}
