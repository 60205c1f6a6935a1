// Stand-in for the CredentialManagement library, a wrapper of the Windows Credential Manager, which no
// registry here serves. It offers only the members the client calls and keeps the credentials of the
// user in one file in the user's profile (ApplicationData/CredentialManagement/credentials.dat),
// protected with DPAPI for the current user, as the Windows store protects its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CredentialManagement
{
    internal static class CredentialStore
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CredentialManagement");
        private static readonly object Lock = new object();

        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CredentialManagement", "credentials.dat");

        internal class Entry
        {
            public readonly string Target;
            public readonly CredentialType Type;
            public readonly PersistanceType PersistanceType;
            public readonly string Username;
            public readonly string Password;
            public readonly string Description;

            public Entry(string target, CredentialType type, PersistanceType persistanceType, string username, string password, string description)
            {
                Target = target;
                Type = type;
                PersistanceType = persistanceType;
                Username = username;
                Password = password;
                Description = description;
            }
        }

        public static List<Entry> Read()
        {
            lock (Lock)
            {
                if (!File.Exists(FilePath))
                {
                    return new List<Entry>();
                }

                var text = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser));
                return text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(Parse).ToList();
            }
        }

        public static void Update(Action<List<Entry>> change)
        {
            lock (Lock)
            {
                var entries = Read();
                change(entries);
                var text = string.Join("\n", entries.Select(Format));
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                var temporary = FilePath + ".tmp";
                File.WriteAllBytes(temporary, ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Entropy, DataProtectionScope.CurrentUser));
                if (File.Exists(FilePath))
                {
                    File.Delete(FilePath);
                }
                File.Move(temporary, FilePath);
            }
        }

        // One line per credential: the fields separated by tabs, text fields in base64 ('-' for null).
        private static string Format(Entry entry) => string.Join("\t",
            Encode(entry.Target), ((int)entry.Type).ToString(), ((int)entry.PersistanceType).ToString(),
            Encode(entry.Username), Encode(entry.Password), Encode(entry.Description));

        private static Entry Parse(string line)
        {
            var fields = line.Split('\t');
            return new Entry(Decode(fields[0]), (CredentialType)int.Parse(fields[1]), (PersistanceType)int.Parse(fields[2]),
                Decode(fields[3]), Decode(fields[4]), Decode(fields[5]));
        }

        private static string Encode(string value) => value == null ? "-" : Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

        private static string Decode(string value) => value == "-" ? null : Encoding.UTF8.GetString(Convert.FromBase64String(value));
    }
}
