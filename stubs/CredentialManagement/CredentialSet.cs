// Stand-in for the CredentialManagement library (Windows Credential Manager); see CredentialStore.cs.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CredentialManagement
{
    /// <summary>
    /// The stored credentials whose target matches a filter, where '*' stands for any text.
    /// </summary>
    public class CredentialSet : List<Credential>, IDisposable
    {
        private readonly Regex _filter;

        public CredentialSet(string targetFilter)
        {
            _filter = new Regex("^" + Regex.Escape(targetFilter).Replace("\\*", ".*") + "$");
        }

        public CredentialSet Load()
        {
            Clear();
            foreach (var entry in CredentialStore.Read())
            {
                if (_filter.IsMatch(entry.Target))
                {
                    var credential = new Credential();
                    credential.CopyFrom(entry);
                    Add(credential);
                }
            }

            return this;
        }

        public void Dispose()
        {
            ForEach(credential => credential.Dispose());
            Clear();
        }
    }
}
