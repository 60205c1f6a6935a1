using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Windows.Shared.SettingsManagement
{
    /// <summary>
    /// Each operation opens the hive and view again from scratch, so one instance can be reused
    /// without holding any open registry handle.
    /// </summary>
    public class RegistryManager
    {
        private readonly RegistryHive _registryHive;
        private readonly RegistryView _registryView;
        private readonly string _subKey;

        public RegistryManager(RegistryHive registryHive, RegistryView registryView, string subKey)
        {
            _registryHive = registryHive;
            _registryView = registryView;
            _subKey = subKey;
        }

        public bool KeyExists(string keyName)
        {
            var regKey = RegistryKey.OpenBaseKey(_registryHive, _registryView);
            var targetRegKey = regKey.OpenSubKey(_subKey);
            if (targetRegKey == null)
            {
                return false;
            }

            // An empty or null name only asks whether the subkey exists. Otherwise a value counts
            // as present only if its text form is non-empty, so an existing empty string reports
            // false.
            return string.IsNullOrEmpty(keyName) || !string.IsNullOrEmpty(targetRegKey.GetValue(keyName)?.ToString());
        }

        public string ReadString(string keyname)
            => Read(keyname)?.ToString();

        /// <summary>
        /// A missing value gives null, and converting null yields 0. Text that is not a number
        /// throws here.
        /// </summary>
        public int ReadInt(string keyname)
            => Convert.ToInt32(Read(keyname));

        /// <summary>
        /// Returns the value converted to a string, or null. It never returns the raw registry
        /// type, which is why the int reader has to parse it.
        /// </summary>
        public object Read(string keyName)
        {
            var regKey = RegistryKey.OpenBaseKey(_registryHive, _registryView);
            var targetRegKey = regKey.OpenSubKey(_subKey);
            if (targetRegKey == null)
            {
                return null;
            }

            try
            {
                return targetRegKey.GetValue(keyName)?.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Creates the subkey only when it cannot be opened, then sets the value with its inferred
        /// registry type. Any failure, such as a denied access, returns false instead of throwing.
        /// </summary>
        public bool Write(string keyName, object value)
        {
            try
            {
                var regKey = RegistryKey.OpenBaseKey(_registryHive, _registryView);
                var createSub = regKey.OpenSubKey(_subKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (createSub != null)
                {
                    createSub.SetValue(keyName, value);
                    createSub.Close();
                }
                else
                {
                    createSub = regKey.CreateSubKey(_subKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                    if (createSub != null)
                    {
                        createSub.SetValue(keyName, value);
                        createSub.Close();
                    }
                }

                regKey.Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool DeleteKey(string keyName)
        {
            try
            {
                var regKey = RegistryKey.OpenBaseKey(_registryHive, _registryView);
                // Creating the subkey here means that removing a value can leave an empty subkey
                // behind. Deleting a value that does not exist throws and returns false.
                var targetRegKey = regKey.CreateSubKey(_subKey);
                targetRegKey?.DeleteValue(keyName);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Succeeds as a no-op when the subkey is already absent, so calling it twice returns true
        /// both times.
        /// </summary>
        public bool DeleteSubKeyTree()
        {
            try
            {
                var regKey = RegistryKey.OpenBaseKey(_registryHive, _registryView);
                var targetRegKey = regKey.OpenSubKey(_subKey);
                if (targetRegKey != null)
                {
                    regKey.DeleteSubKeyTree(_subKey);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A missing subkey or a read error both give 0, which looks the same as an empty subkey.
        /// </summary>
        public int SubKeyCount()
        {
            try
            {
                var regKey = RegistryKey.OpenBaseKey(_registryHive, _registryView);
                var targetRegKey = regKey.OpenSubKey(_subKey);
                if (targetRegKey != null)
                    return targetRegKey.SubKeyCount;
                return 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public int ValueCount()
        {
            try
            {
                var regKey = RegistryKey.OpenBaseKey(_registryHive, _registryView);
                var targetRegKey = regKey.OpenSubKey(_subKey);
                return targetRegKey?.ValueCount ?? 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public static bool RegKeyExists(RegistryQuery query, string view) =>
            RegKeyExists(query, ParseRegistryView(view));
        public static bool RegKeyExists(RegistryQuery query, RegistryView view = RegistryView.Default)
        {
            var manager = new RegistryManager(ParseRegistryHive(query.Root), view, query.Key);
            return manager.KeyExists(query.Value);

        }

        public static string ReadRegValue(RegistryQuery query, string view) =>
            ReadRegValue(query, ParseRegistryView(view));
        public static string ReadRegValue(RegistryQuery query, RegistryView view = RegistryView.Default)
        {
            var manager = new RegistryManager(ParseRegistryHive(query.Root), view, query.Key);
            return manager.ReadString(query.Value);
        }

        public static int ReadRegValueInt(RegistryQuery query, string view) =>
            ReadRegValueInt(query, ParseRegistryView(view));
        public static int ReadRegValueInt(RegistryQuery query, RegistryView view = RegistryView.Default)
        {
            var manager = new RegistryManager(ParseRegistryHive(query.Root), view, query.Key);
            return manager.ReadInt(query.Value);
        }

        public static bool WriteRegValue<T>(RegistryQuery query, T value, string view) =>
            WriteRegValue<T>(query, value, ParseRegistryView(view));
        public static bool WriteRegValue<T>(RegistryQuery query, T value, RegistryView view = RegistryView.Default)
        {
            var manager = new RegistryManager(ParseRegistryHive(query.Root), view, query.Key);
            return manager.Write(query.Value, value);
        }

        public static bool RemoveRegValue(RegistryQuery query, string view) =>
            RemoveRegValue(query, ParseRegistryView(view));
        public static bool RemoveRegValue(RegistryQuery query, RegistryView view = RegistryView.Default)
        {
            var manager = new RegistryManager(ParseRegistryHive(query.Root), view, query.Key);
            return manager.DeleteKey(query.Value);
        }

        public static bool RemoveRegSubkey(RegistryQuery query, string view) =>
            RemoveRegSubkey(query, ParseRegistryView(view));
        public static bool RemoveRegSubkey(RegistryQuery query, RegistryView view = RegistryView.Default)
        {
            var manager = new RegistryManager(ParseRegistryHive(query.Root), view, query.Key);
            return manager.DeleteSubKeyTree();
        }

        private static RegistryHive ParseRegistryHive(string root)
        {
            // Short and long hive names are matched exactly and are case-sensitive. Any unknown or
            // empty root falls back to LocalMachine.
            return root switch
            {
                "HKEY_CLASSES_ROOT" or "HKCR" => RegistryHive.ClassesRoot,
                "HKEY_CURRENT_USER" or "HKCU" => RegistryHive.CurrentUser,
                "HKEY_LOCAL_MACHINE" or "HKLM" => RegistryHive.LocalMachine,
                "HKEY_USERS" or "HKU" => RegistryHive.Users,
                "HKEY_CURRENT_CONFIG" or "HKCC" => RegistryHive.CurrentConfig,
                _ => RegistryHive.LocalMachine
            };
        }

        private static RegistryView ParseRegistryView(string view)
        {
            // Only "32" and "64" select an explicit view. Any other text, including null, uses the
            // process default.
            return view switch
            {
                "32" => RegistryView.Registry32,
                "64" => RegistryView.Registry64,
                _ => RegistryView.Default
            };
        }
    }

    public class RegistryQuery
    {
        public readonly string Root;
        public readonly string Key;
        public readonly string Value;

        /// <summary>
        /// Splits a path of the form Root\Key\...\Value, for example "HKCU\A\B\Name". That example
        /// gives root "HKCU", key "A\B" and value "Name".
        /// </summary>
        public RegistryQuery(string path) : this(FindRoot(path), path)
        {
        }

        public RegistryQuery(string root, string path) : this(root, FindKey(path), FindValue(path))
        {
        }

        public RegistryQuery(string root, string key, string value)
        {
            Key = key;
            Root = root;
            Value = value;
        }

        private static string FindRoot(string query)
        {
            // Throws on an empty path. A leading separator means there is no root, so the result
            // is empty and the hive parser falls back to LocalMachine.
            var firstChar = query.First();
            if (firstChar == '\\')
            {
                return "";
            }

            var index = query.IndexOf('\\');
            if (index == -1)
            {
                return "";
            }

            return query[..index];
        }

        private static string FindKey(string query)
        {
            if (string.IsNullOrEmpty(query) || query.LastIndexOf("\\", StringComparison.InvariantCulture) == -1)
            {
                return "";
            }

            // Drops the last segment, which is the value name, and then the first segment, which
            // is the root. Leading separators are trimmed, so "HKCU\\A\Name" gives key "A".
            var data = query[..query.LastIndexOf("\\", StringComparison.InvariantCulture)];

            var index = data.IndexOf('\\');
            if (index == -1)
            {
                return "";
            }

            data = data[index..];
            while (data.StartsWith("\\", StringComparison.Ordinal))
            {
                data = data.Remove(0, 1);
            }

            return data;
        }

        private static string FindValue(string query)
        {
            return query.Substring(query.LastIndexOf('\\') + 1);
        }
    }
}
