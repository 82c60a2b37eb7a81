/*
 * Gives each test its own configuration backing on disk and in the registry, each named with a new
 * GUID so that runs never collide, and binds the static ConfigManager to it. Because that binding
 * is process-wide, parallel test execution is disabled for the whole assembly. Dispose removes
 * both stores.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Torritix.Obviria.Configuration;
using Torritix.Obviria.Configuration.Provider;
using Torritix.Obviria.Configuration.Storage;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.UserSettings.Configuration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.Obviria.ServiceShell.Configuration.Tests
{
    /// <summary>
    /// Configures ServiceCfg over a temporary Service.cfg and a temporary HKLM key, the way
    /// ConfigureConfiguration.Default() does, and Settings over a temporary file; removes both.
    /// </summary>
    public sealed class TestStore : IDisposable
    {
        public readonly string Folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "obviria-tests-" + Guid.NewGuid().ToString("N"));
        public readonly string KeyPath = @"SOFTWARE\ObviriaTests-" + Guid.NewGuid().ToString("N");
        public readonly XmlFileStorage File;
        public readonly RegistryStorage Registry;
        public readonly XmlFileStorage UserSettings;

        public TestStore()
        {
            Directory.CreateDirectory(Folder);
            File = new XmlFileStorage(System.IO.Path.Combine(Folder, "Service.cfg"));
            Registry = new RegistryStorage(@"HKLM\" + KeyPath);
            UserSettings = new XmlFileStorage(System.IO.Path.Combine(Folder, "UserSettings.cfg"));
            // Reads and writes for ServiceCfg go through a selector over the file and the registry
            // key, in that order.
            ConfigManager.Configure(typeof(ServiceCfg), new FirstReadLastWriteSelector(File, Registry));
            ConfigManager.Configure(typeof(Settings), UserSettings);
        }

        public string FilePath(string name)
        {
            return System.IO.Path.Combine(Folder, name);
        }

        public object RegistryValue(string section, string name)
        {
            // An empty section means the root key; a missing key gives null, and so does a missing
            // value.
            using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(section.Length == 0 ? KeyPath : KeyPath + @"\" + section))
            {
                return key == null ? null : key.GetValue(name);
            }
        }

        public void PutRegistryValue(string section, string name, object value, RegistryValueKind kind)
        {
            // CreateSubKey opens the key or creates it along with any missing parents, so a value
            // can be put before the store has written anything.
            using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(section.Length == 0 ? KeyPath : KeyPath + @"\" + section))
            {
                key.SetValue(name, value, kind);
            }
        }

        public void Dispose()
        {
            // Deleting with false tolerates a key that was never created; the folder is then
            // removed with everything in it.
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(KeyPath, false);
            Directory.Delete(Folder, true);
        }
    }
}
