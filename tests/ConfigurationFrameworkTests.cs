/*
 * Tests the configuration framework's storages, its selector and its handlers, with most tests
 * working inside a TestStore that using disposes even when an assertion throws. Values go in
 * through a storage's Write or through ServiceCfg properties. They come back through TryRead, the
 * properties or the raw file and registry, so each test pins down one rule, from exact round trips
 * and the XML layout to how nested classes and a class with no storage behave.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Torritix.Obviria.Configuration;
using Torritix.Obviria.Configuration.Provider;
using Torritix.Obviria.Configuration.Storage;
using Xunit;

namespace Torritix.Obviria.ServiceShell.Configuration.Tests
{
    public class ConfigurationFrameworkTests
    {
        /// <summary>
        /// No storage is set up for this class, so its handler, created once on first use, shows
        /// the fallback rules checked in the last test.
        /// </summary>
        private static class UnconfiguredCfg
        {
            public static readonly ConfigHandler Handler = ConfigManager.GetHandler(typeof(UnconfiguredCfg), null);
        }

        [Theory]
        [InlineData("file")]
        [InlineData("registry")]
        public void EveryValueTypeRoundTripsExactly(string kind)
        {
            using (var store = new TestStore())
            {
                IConfigStorage storage = kind == "file" ? (IConfigStorage)store.File : store.Registry;
                // The values cover edge cases. 0.1 + 0.2 is not exactly 0.3, so a double must keep
                // every bit, and 4000000000 exceeds int.MaxValue. One tick count appears in all
                // three DateTimeKinds, and there is a combined flags value and an empty array next
                // to one whose item holds a space.
                var values = new object[]
                {
                    "text", true, (bool?)false, -42, 4000000000u, 0.1 + 0.2,
                    new DateTime(636000000000000123L, DateTimeKind.Utc),
                    new DateTime(636000000000000123L, DateTimeKind.Local),
                    new DateTime(636000000000000123L, DateTimeKind.Unspecified),
                    TimeSpan.FromTicks(123456789), AutoUpdateState.Scan | AutoUpdateState.RemindMeLater,
                    new[] { "a", "b c" }, new string[0],
                };
                // All writes come before any read, so a later write into the same section must
                // leave earlier keys intact.
                for (int i = 0; i < values.Length; i++)
                {
                    storage.Write(@"Outer\Inner", "Key" + i, values[i]);
                }

                for (int i = 0; i < values.Length; i++)
                {
                    object read;
                    Assert.True(storage.TryRead(@"Outer\Inner", "Key" + i, values[i].GetType(), out read));
                    Assert.Equal(values[i], read);
                    // DateTime equality compares ticks only, so this Kind check is what catches a
                    // storage that loses Local or Utc.
                    if (read is DateTime)
                    {
                        Assert.Equal(((DateTime)values[i]).Kind, ((DateTime)read).Kind);
                    }
                }

                // Removing Key0 must make it unreadable, and a section that was never written must
                // report false rather than throw.
                storage.Remove(@"Outer\Inner", "Key0");
                object removed;
                Assert.False(storage.TryRead(@"Outer\Inner", "Key0", typeof(string), out removed));
                Assert.False(storage.TryRead("Other", "Key1", typeof(bool), out removed));
            }
        }

        [Fact]
        public void XmlFileStorageKeepsPlainXmlAndAMissingFileHoldsNoValues()
        {
            using (var store = new TestStore())
            {
                object value;
                // Before any write there is no file, and a read must return false.
                Assert.False(store.File.TryRead("", "Anything", typeof(string), out value));

                store.File.Write("", "Top", "1");
                store.File.Write(@"UpdateScheduler\ApplicationInfo", "Name", "App");
                store.File.Write("UserNameTracking", "UserNames", new[] { "bob" });

                // The empty section writes under the root element, a backslash path becomes nested
                // elements, and array items become Value children.
                string xml = File.ReadAllText(store.FilePath("Service.cfg"));
                Assert.Contains("<Top>1</Top>", xml);
                Assert.Matches(@"<UpdateScheduler>\s*<ApplicationInfo>\s*<Name>App</Name>", xml);
                Assert.Matches(@"<UserNames>\s*<Value>bob</Value>\s*</UserNames>", xml);
            }
        }

        [Fact]
        public void ValuesPutInTheRegistryByHandReadBackAsThePropertyType()
        {
            using (var store = new TestStore())
            {
                // These are written with registry types rather than through the framework. DWord 1
                // must read as true, DWord 6 as the flags value and MultiString as string[], while
                // DWord 0 must read as false, not null, for the bool? property.
                store.PutRegistryValue("", "DisableCustomCatalogHashValueCheck", 1, RegistryValueKind.DWord);
                store.PutRegistryValue("UpdateScheduler", "CurrentUpdateState", 6, RegistryValueKind.DWord);
                store.PutRegistryValue("UpdateScheduler", "SelfUpdateInstalledReleaseIdArray", new[] { "r1", "r2" }, RegistryValueKind.MultiString);
                store.PutRegistryValue(@"UpdateScheduler\ApplicationInfo", "Name", "Hand", RegistryValueKind.String);
                store.PutRegistryValue(@"UpdateScheduler\ApplicationInfo", "TelemetryConsent", 0, RegistryValueKind.DWord);

                Assert.True(ServiceCfg.DisableCustomCatalogHashValueCheck);
                Assert.Equal(AutoUpdateState.Scan | AutoUpdateState.RemindMeLater, (AutoUpdateState)ServiceCfg.UpdateScheduler.CurrentUpdateState);
                Assert.Equal(new[] { "r1", "r2" }, (string[])ServiceCfg.UpdateScheduler.SelfUpdateInstalledReleaseIdArray);
                Assert.Equal("Hand", (string)ServiceCfg.UpdateScheduler.ApplicationInfo.Name);
                Assert.Equal(false, (bool?)ServiceCfg.UpdateScheduler.ApplicationInfo.TelemetryConsent);
            }
        }

        [Fact]
        public void SelectorReadsTheFirstStorageHoldingTheKeyAndWritesAndRemovesInTheLast()
        {
            using (var store = new TestStore())
            {
                // The file storage comes first and the registry last. A key held only in the
                // registry is read from there, but once the file holds it too the file wins, while
                // Write and Remove touch only the registry and leave the file's copy.
                var selector = new FirstReadLastWriteSelector(store.File, store.Registry);
                store.Registry.Write("", "Key", "registry");
                object value;
                Assert.True(selector.TryRead("", "Key", typeof(string), out value));
                Assert.Equal("registry", value);

                store.File.Write("", "Key", "file");
                selector.Write("", "Key", "written");
                Assert.True(selector.TryRead("", "Key", typeof(string), out value));
                Assert.Equal("file", value);
                Assert.Equal("written", store.RegistryValue("", "Key"));

                selector.Remove("", "Key");
                Assert.Null(store.RegistryValue("", "Key"));
                Assert.True(store.File.TryRead("", "Key", typeof(string), out value));
            }
        }

        [Fact]
        public void NestedClassesKeepTheirValuesInTheirOwnSections()
        {
            using (var store = new TestStore())
            {
                // OpenTimeout exists in two nested classes, and the file sets only
                // ModuleContainer's, so Service's keeps its ten-minute default. BootCounter lands
                // under UpdateScheduler\Boot, not under its parent key.
                File.WriteAllText(store.FilePath("Service.cfg"),
                    "<Service><ModuleContainer><OpenTimeout>00:07:00</OpenTimeout></ModuleContainer></Service>");
                ServiceCfg.UpdateScheduler.Boot.BootCounter = 5;

                Assert.Equal(TimeSpan.FromMinutes(7), (TimeSpan)ServiceCfg.ModuleContainer.OpenTimeout);
                Assert.Equal(TimeSpan.FromMinutes(10), (TimeSpan)ServiceCfg.Service.OpenTimeout);
                Assert.Equal(5, store.RegistryValue(@"UpdateScheduler\Boot", "BootCounter"));
                Assert.Null(store.RegistryValue("UpdateScheduler", "BootCounter"));
            }
        }

        [Fact]
        public void AClassWithNoStorageReadsItsDefaultsAndRefusesWrites()
        {
            // Reads fall back to the literal default or the factory's result, and Set throws
            // InvalidOperationException with a message that names the class.
            Assert.Equal("fallback", (string)UnconfiguredCfg.Handler.Get("fallback", "Key"));
            Assert.Equal("made", (string)UnconfiguredCfg.Handler.Get(() => "made", "Key"));
            var error = Assert.Throws<InvalidOperationException>(() => UnconfiguredCfg.Handler.Set<string>("value", false, "Key"));
            Assert.Contains(typeof(UnconfiguredCfg).FullName, error.Message);
        }
    }
}
