/*
 * Maps sections and keys onto subkeys and values below one HKLM key. Values are converted to
 * registry kinds on write and back to the requested type on read, with ValueText for the text
 * form.
 */
namespace Torritix.Obviria.Configuration.Storage
{
    using System;
    using Microsoft.Win32;

    /// <summary>
    /// Keeps values under a registry key, a subkey per section. Numbers, flags and enums are kept
    /// as REG_DWORD, lists as REG_MULTI_SZ and everything else as REG_SZ text.
    /// </summary>
    public class RegistryStorage : IConfigStorage
    {
        private readonly RegistryKey _hive;
        private readonly string _keyPath;

        /// <param name="keyPath">The key, starting with HKLM or HKEY_LOCAL_MACHINE.</param>
        public RegistryStorage(string keyPath)
        {
            // With no backslash, IndexOf gives -1 and Substring throws
            // ArgumentOutOfRangeException.
            int separator = keyPath.IndexOf('\\');
            string hive = keyPath.Substring(0, separator);
            if (hive != "HKLM" && hive != "HKEY_LOCAL_MACHINE")
            {
                throw new ArgumentException("Unsupported registry hive " + hive, "keyPath");
            }
            _hive = Registry.LocalMachine;
            _keyPath = keyPath.Substring(separator + 1);
        }

        public bool TryRead(string section, string key, Type type, out object value)
        {
            // A missing subkey makes OpenSubKey return null, which reads as not found.
            using (RegistryKey registryKey = _hive.OpenSubKey(SubKey(section)))
            {
                object stored = registryKey == null ? null : registryKey.GetValue(key);
                value = stored == null ? null : FromRegistry(stored, type);
                return stored != null;
            }
        }

        public void Write(string section, string key, object value)
        {
            // CreateSubKey opens the subkey for writing, creating any missing keys on the path.
            using (RegistryKey registryKey = _hive.CreateSubKey(SubKey(section)))
            {
                if (value is string[])
                {
                    registryKey.SetValue(key, value, RegistryValueKind.MultiString);
                }
                else if (value is bool || value is int || value is uint || value is Enum)
                {
                    // Widening to long first lets uint and enums of any width convert; unchecked
                    // keeps the low 32 bits, so uint 4294967295 is stored as -1 and read back as
                    // 4294967295; true is stored as 1.
                    registryKey.SetValue(key, unchecked((int)Convert.ToInt64(value)), RegistryValueKind.DWord);
                }
                else
                {
                    registryKey.SetValue(key, ValueText.ToText(value), RegistryValueKind.String);
                }
            }
        }

        public void Remove(string section, string key)
        {
            using (RegistryKey registryKey = _hive.OpenSubKey(SubKey(section), true))
            {
                if (registryKey != null)
                {
                    // Passing false makes a missing value a no-op instead of an exception.
                    registryKey.DeleteValue(key, false);
                }
            }
        }

        private string SubKey(string section)
        {
            // An empty or null section addresses the configured key itself.
            return string.IsNullOrEmpty(section) ? _keyPath : _keyPath + "\\" + section;
        }

        private static object FromRegistry(object stored, Type type)
        {
            // Only DWORD values arrive as int; lists come back as string[] and everything else is
            // parsed from its text.
            if (!(stored is int))
            {
                return stored is string[] ? stored : ValueText.FromText((string)stored, type);
            }

            int number = (int)stored;
            // Nullable types are unwrapped so that int? or an enum? converts like its underlying
            // type.
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsEnum ? Enum.ToObject(type, number)
                 : type == typeof(uint) ? unchecked((uint)number)
                 : Convert.ChangeType(number, type);
        }
    }
}
