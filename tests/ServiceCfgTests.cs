/*
 * Exercises ServiceCfg's typed settings together with ScheduledEventPolicy and PendingNotification
 * equality. Most tests work inside a TestStore: they write raw values through its file or registry
 * storage or through the properties, then check what the properties return and what lands in
 * storage. This covers defaults, removal on default, conversions, clamping, derived paths,
 * notifications held as JSON and the demo-mode file checks. One test instead configures the real
 * default storages, which touch the machine registry and the application's base folder, and cleans
 * up in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Torritix.Obviria.Configuration;
using Torritix.Obviria.ServiceShell.Core.Configuration;
using Torritix.Obviria.Update;
using Xunit;

namespace Torritix.Obviria.ServiceShell.Configuration.Tests
{
    public class ServiceCfgTests
    {
        private static void MakeFile(string path, long length)
        {
            // Creates or truncates the file and sets its exact length, because the demo-mode
            // limits below are checked by size.
            using (var stream = File.Create(path))
            {
                stream.SetLength(length);
            }
        }

        [Fact]
        public void DefaultReadsTheCfgFilesOverTheirRegistryKeysAndWritesTheKeys()
        {
            string serviceFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Service.cfg");
            string commonFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Common.cfg");
            ConfigHandler common = ConfigManager.GetHandler(typeof(CommonCfg), null);
            // Records whether the SOFTWARE subkey existed, so the finally block deletes it only
            // when this test created it.
            bool existed;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\TORRITIX"))
            {
                existed = key != null;
            }
            try
            {
                // Configures the real storages, after which writes land under the Service and
                // Common registry keys. Once Service.cfg and Common.cfg exist in the base folder,
                // they win on reads.
                ConfigureConfiguration.Default();
                ServiceCfg.LastICVersion = "1.2.3.4";
                common.Set<string>("registry", false, "TestValue");
                Assert.Equal("1.2.3.4", Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\TORRITIX\UpdateService\Service", "LastICVersion", null));
                Assert.Equal("registry", Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\TORRITIX\UpdateService\Common", "TestValue", null));
                Assert.Equal("1.2.3.4", (string)ServiceCfg.LastICVersion);

                File.WriteAllText(serviceFile, "<Service><LastICVersion>9.9.9.9</LastICVersion></Service>");
                File.WriteAllText(commonFile, "<Common><TestValue>file</TestValue></Common>");
                Assert.Equal("9.9.9.9", (string)ServiceCfg.LastICVersion);
                Assert.Equal("file", (string)common.Get(string.Empty, "TestValue"));
            }
            finally
            {
                File.Delete(serviceFile);
                File.Delete(commonFile);
                // Both values are reset through the framework, and the key tree is deleted only
                // when this test created it, so a key that was already present keeps its other
                // values.
                ServiceCfg.LastICVersion = ConfigValue<string>.Default;
                common.Set(ConfigValue<string>.Default, false, "TestValue");
                if (!existed)
                {
                    Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\TORRITIX", false);
                }
            }
        }

        [Fact]
        public void SettingsReadTheirDefaultsAndTakeWritesAtEveryNestingLevel()
        {
            using (var store = new TestStore())
            {
                Assert.Equal("0.0.0.0", (string)ServiceCfg.LastICVersion);
                Assert.Equal(AutoUpdateState.WaitForScan, (AutoUpdateState)ServiceCfg.UpdateScheduler.CurrentUpdateState);
                Assert.Null((bool?)ServiceCfg.UpdateScheduler.ApplicationInfo.TelemetryConsent);

                // Writes at the top level, at one nested level and at two nested levels must each
                // read back.
                ServiceCfg.LastICVersion = "2.0.0.0";
                ServiceCfg.UpdateScheduler.CurrentUpdateState = AutoUpdateState.Scan;
                ServiceCfg.UpdateScheduler.ApplicationInfo.TelemetryConsent = true;

                Assert.Equal("2.0.0.0", (string)ServiceCfg.LastICVersion);
                Assert.Equal(AutoUpdateState.Scan, (AutoUpdateState)ServiceCfg.UpdateScheduler.CurrentUpdateState);
                Assert.Equal(true, (bool?)ServiceCfg.UpdateScheduler.ApplicationInfo.TelemetryConsent);
            }
        }

        [Fact]
        public void ASetterGivenItsDefaultRemovesTheKey()
        {
            using (var store = new TestStore())
            {
                // A non-default value is stored, but writing the default InvColPC removes the key
                // instead, and the read still returns InvColPC.
                ServiceCfg.ICRootDir = "Other";
                Assert.Equal("Other", store.RegistryValue("", "ICRootDir"));
                ServiceCfg.ICRootDir = "InvColPC";
                Assert.Null(store.RegistryValue("", "ICRootDir"));
                Assert.Equal("InvColPC", (string)ServiceCfg.ICRootDir);
            }
        }

        [Fact]
        public void TimestampsAreStoredInUtcAndReadInLocalTimeButTheUnsetValueStaysAsItIs()
        {
            using (var store = new TestStore())
            {
                // The unset value reads as DateTime.MinValue unchanged, with no time-zone shift
                // applied.
                Assert.Equal(DateTime.MinValue, (DateTime)ServiceCfg.LastCheckTimestamp);

                var local = new DateTime(2026, 6, 1, 12, 30, 0, DateTimeKind.Local);
                ServiceCfg.LastUpdateTimestamp = local;
                // The time is stored as UTC in the round-trip "o" form and read back in local
                // time, equal to the original and with Kind Local.
                Assert.Equal(local.ToUniversalTime().ToString("o"), store.RegistryValue("", "LastUpdateTimestamp"));
                DateTime read = ServiceCfg.LastUpdateTimestamp;
                Assert.Equal(local, read);
                Assert.Equal(DateTimeKind.Local, read.Kind);
            }
        }

        [Fact]
        public void InstallPathExpandsEnvironmentVariablesAndReturnsBlankAsEmpty()
        {
            using (var store = new TestStore())
            {
                Environment.SetEnvironmentVariable("OBVIRIA_TEST_FOLDER", store.Folder);
                // %OBVIRIA_TEST_FOLDER% is expanded and the result made a full path, while a value
                // of only spaces reads as empty.
                store.File.Write("", "InstallPath", "%OBVIRIA_TEST_FOLDER%/install");
                Assert.Equal(Path.GetFullPath(store.FilePath("install")), (string)ServiceCfg.InstallPath);

                store.File.Write("", "InstallPath", "   ");
                Assert.Equal(string.Empty, (string)ServiceCfg.InstallPath);
            }
        }

        [Fact]
        public void CacheTimeoutPeriodKeepsFiveMinutesToThreeHoursAndStoresThirtyMinutesOtherwise()
        {
            using (var store = new TestStore())
            {
                // 4 minutes is below the range and reads as 30 minutes, 5 minutes and 3 hours are
                // the inclusive ends and are kept, and 4 hours reads as 30 minutes. Each case is
                // written and then read.
                var cases = new Dictionary<TimeSpan, TimeSpan>
                {
                    { TimeSpan.FromMinutes(4), TimeSpan.FromMinutes(30) },
                    { TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5) },
                    { TimeSpan.FromHours(3), TimeSpan.FromHours(3) },
                    { TimeSpan.FromHours(4), TimeSpan.FromMinutes(30) },
                };
                foreach (var pair in cases)
                {
                    ServiceCfg.Applicability.CacheTimeoutPeriod = pair.Key;
                    Assert.Equal(pair.Value, (TimeSpan)ServiceCfg.Applicability.CacheTimeoutPeriod);
                }
            }
        }

        [Fact]
        public void XmlIsEnabledByTheUserSettingOrTheOverride()
        {
            using (var store = new TestStore())
            {
                // Off by default, true in the user setting EnableCatalogXML turns it on, and with
                // that removed, OverrideDisableXMLCatalog set to true also turns it on.
                Assert.False(ServiceCfg.IsXMLEnabled);
                store.UserSettings.Write("General", "EnableCatalogXML", true);
                Assert.True(ServiceCfg.IsXMLEnabled);

                store.UserSettings.Remove("General", "EnableCatalogXML");
                ServiceCfg.OverrideDisableXMLCatalog = true;
                Assert.True(ServiceCfg.IsXMLEnabled);
            }
        }

        [Fact]
        public void HostAndProxyChecksAreDisabledByAnyNonzeroValue()
        {
            using (var store = new TestStore())
            {
                Assert.False(ServiceCfg.DisableHostCheck);
                // These are written as raw DWords, and 2 counts as disabled, so any nonzero value
                // does, while 0 does not.
                store.PutRegistryValue("", "DisableHostCheck", 2, RegistryValueKind.DWord);
                store.PutRegistryValue("", "DisableProxyCheck", 0, RegistryValueKind.DWord);
                Assert.True(ServiceCfg.DisableHostCheck);
                Assert.False(ServiceCfg.DisableProxyCheck);
            }
        }

        [Fact]
        public void SchedulerStoragePathCreatesTheSchedulerFolder()
        {
            using (var store = new TestStore())
            {
                string folder = store.FilePath("Scheduler");
                store.File.Write("UpdateScheduler", "SchedulerPath", folder);

                // Reading the path both returns the folder combined with UpdateScheduler.dat and
                // creates the folder.
                Assert.Equal(Path.Combine(folder, "UpdateScheduler.dat"), (string)ServiceCfg.UpdateScheduler.ServiceSchedulerStorageFullPath);
                Assert.True(Directory.Exists(folder));
            }
        }

        [Fact]
        public void LastServiceStartVersionDefaultsToTheLibraryVersion()
        {
            using (var store = new TestStore())
            {
                // With nothing stored, the default is the version of the assembly that holds
                // ServiceCfg.
                Assert.Equal(typeof(ServiceCfg).Assembly.GetName().Version.ToString(), (string)ServiceCfg.LastServiceStartVersion);
            }
        }

        [Fact]
        public void PendingNotificationsAreStoredAsJsonAndReadBackEqual()
        {
            using (var store = new TestStore())
            {
                var first = new PendingNotification(new ApplicationInfo("App", "1.0", true, new Uri("https://updates.test/notify")));
                var second = new PendingNotification(new ApplicationInfo("Other", "2.0", null));

                ServiceCfg.UpdateScheduler.PendingNotification = first;
                ServiceCfg.UpdateScheduler.NotificationQueue = new List<PendingNotification> { first, second };
                // The notification is stored as JSON text under PendingNotificationJson, and both
                // values read back equal.
                Assert.StartsWith("{", (string)store.RegistryValue("UpdateScheduler", "PendingNotificationJson"));
                Assert.Equal(first, ServiceCfg.UpdateScheduler.PendingNotification);
                Assert.Equal(new[] { first, second }, ServiceCfg.UpdateScheduler.NotificationQueue);

                // Null and an empty list remove their keys rather than storing empty JSON.
                ServiceCfg.UpdateScheduler.PendingNotification = null;
                ServiceCfg.UpdateScheduler.NotificationQueue = new List<PendingNotification>();
                Assert.Null(ServiceCfg.UpdateScheduler.PendingNotification);
                Assert.Null(store.RegistryValue("UpdateScheduler", "PendingNotificationJson"));
                Assert.Null(store.RegistryValue("UpdateScheduler", "NotificationQueueJson"));

                store.Registry.Write("UpdateScheduler", "NotificationQueueJson", "[{not json");
                // Text that is not valid JSON reads as an empty queue, not an exception.
                Assert.Empty(ServiceCfg.UpdateScheduler.NotificationQueue);
            }
        }

        [Fact]
        public void PendingNotificationsAreEqualByApplicationInfoValueAndType()
        {
            var notification = new PendingNotification(new ApplicationInfo("App", "1.0", true));
            var same = new PendingNotification(new ApplicationInfo("App", "1.0", true));

            // Equality follows the ApplicationInfo values, so equal infos give equal notifications
            // with equal hash codes. A different consent or a null info does not match, and
            // Equals(null) is false.
            Assert.Equal(notification, same);
            Assert.Equal(notification.GetHashCode(), same.GetHashCode());
            Assert.NotEqual(notification, new PendingNotification(new ApplicationInfo("App", "1.0", false)));
            Assert.NotEqual(notification, new PendingNotification(null));
            Assert.False(notification.Equals(null));
        }

        [Fact]
        public void UserNamesAreKeptInLowerCaseWithoutDomainOrDuplicates()
        {
            using (var store = new TestStore())
            {
                Assert.Empty((string[])ServiceCfg.UserNameTracking.UserNames);

                // The domain-qualified name reduces to its lower-case account part, the plain
                // repeat is dropped and the mixed-case name is lowered. Empty and null names add
                // nothing, and names stay in the order they were first added.
                ServiceCfg.UserNameTracking.AddUserName(@"DOMAIN\Bob");
                ServiceCfg.UserNameTracking.AddUserName("bob");
                ServiceCfg.UserNameTracking.AddUserName("Alice");
                ServiceCfg.UserNameTracking.AddUserName("");
                ServiceCfg.UserNameTracking.AddUserName(null);

                Assert.Equal(new[] { "bob", "alice" }, (string[])ServiceCfg.UserNameTracking.UserNames);
            }
        }

        [Fact]
        public void DemoModeIsOnOnlyForAnExistingXmlFileOfAtMost500000Bytes()
        {
            using (var store = new TestStore())
            {
                Assert.False(ServiceCfg.DemoMode.IsEnabled);

                string inventory = store.FilePath("Inventory.XML");
                // The limit is inclusive: 500000 bytes enables demo mode even with the upper-case
                // .XML name, while 500001 bytes disables it and empties InventoryFile. A .txt file
                // or a missing file also leaves it off.
                MakeFile(inventory, 500000);
                store.File.Write("", "DemoMode", inventory);
                Assert.True(ServiceCfg.DemoMode.IsEnabled);
                Assert.Equal(inventory, ServiceCfg.DemoMode.InventoryFile);

                MakeFile(inventory, 500001);
                Assert.False(ServiceCfg.DemoMode.IsEnabled);
                Assert.Equal(string.Empty, ServiceCfg.DemoMode.InventoryFile);

                string text = store.FilePath("Inventory.txt");
                MakeFile(text, 10);
                store.File.Write("", "DemoMode", text);
                Assert.False(ServiceCfg.DemoMode.IsEnabled);
                store.File.Write("", "DemoMode", store.FilePath("Missing.xml"));
                Assert.False(ServiceCfg.DemoMode.IsEnabled);
            }
        }

        [Fact]
        public void PrecedenceDemoModeIsOnOnlyForAnExistingXmlFileOfAtMostFiveMebibytes()
        {
            using (var store = new TestStore())
            {
                Assert.False(ServiceCfg.PrecedenceDemoMode.IsEnabled);

                string catalog = store.FilePath("Catalog.Xml");
                MakeFile(catalog, 5 * 1024 * 1024);
                // Spaces around the path are trimmed before use. Five mebibytes, which is 5242880
                // bytes, is allowed, and one byte more turns the mode off and empties
                // PrecedenceCatalogFile.
                store.File.Write("", "PrecedenceDemoMode", "  " + catalog + " ");
                Assert.True(ServiceCfg.PrecedenceDemoMode.IsEnabled);
                Assert.Equal(catalog, ServiceCfg.PrecedenceDemoMode.PrecedenceCatalogFile);

                MakeFile(catalog, 5 * 1024 * 1024 + 1);
                Assert.False(ServiceCfg.PrecedenceDemoMode.IsEnabled);
                Assert.Equal(string.Empty, ServiceCfg.PrecedenceDemoMode.PrecedenceCatalogFile);

                string text = store.FilePath("Catalog.txt");
                MakeFile(text, 10);
                store.File.Write("", "PrecedenceDemoMode", text);
                Assert.False(ServiceCfg.PrecedenceDemoMode.IsEnabled);
                store.File.Write("", "PrecedenceDemoMode", store.FilePath("Missing.xml"));
                Assert.False(ServiceCfg.PrecedenceDemoMode.IsEnabled);
            }
        }

        [Fact]
        public void ScheduledEventPolicyBlocksAndDefersItsOwnEventIds()
        {
            // Event ids 1, 2 and 8 are blocked by user activity and 3 is not, while 1 and 3 are
            // deferred in the quiet period and 2 is not.
            Assert.True(ScheduledEventPolicy.IsBlockedByUserActivity(1));
            Assert.True(ScheduledEventPolicy.IsBlockedByUserActivity(2));
            Assert.True(ScheduledEventPolicy.IsBlockedByUserActivity(8));
            Assert.False(ScheduledEventPolicy.IsBlockedByUserActivity(3));

            Assert.True(ScheduledEventPolicy.IsDeferredDuringOobeQuietPeriod(3));
            Assert.True(ScheduledEventPolicy.IsDeferredDuringOobeQuietPeriod(1));
            Assert.False(ScheduledEventPolicy.IsDeferredDuringOobeQuietPeriod(2));
        }
    }
}
