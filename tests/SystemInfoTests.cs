/*
 * Checks how the client's application identity, system manufacturer, start mode, quiet period and
 * OS version are worked out. Each xUnit fact sets up process-wide state and then restores it.
 * Vendor text reaches the code through a temporary folder named by an environment variable, brand
 * and GUI mode through static properties, and configuration through a TestStore. The helpers wrap
 * each setup in try/finally, so a failed assertion still leaves the next test with defaults. A
 * small service type in its own namespace lets the resilient invoker's recreate-and-retry
 * behaviour be observed by instance number.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Torritix.Obviria.ServiceShell.Core;
using Torritix.Obviria.Update;
using Torritix.Obviria.UserSettings.Configuration;
using Torritix.Obviria.WindowsManagement;
using Xunit;

namespace Torritix.Obviria.TestModule
{
    /// <summary>
    /// Service contract handed to ResilientServiceInvoker so that its recreate-and-retry behaviour
    /// can be observed through the numbers it returns.
    /// </summary>
    public interface IFlakyService
    {
        int Call(bool fail);
    }

    public class FlakyService : IFlakyService
    {
        /// <summary>
        /// Counts instances made across the process; tests reset it to zero before relying on the
        /// numbers.
        /// </summary>
        public static int Created;
        /// <summary>
        /// Each new instance takes the next count, so the first is 1, the second 2, and so on.
        /// </summary>
        private readonly int _number = ++Created;

        public int Call(bool fail)
        {
            // Only odd-numbered instances fail, so a caller that swaps in a fresh instance after
            // instance 1 fails gets instance 2, which succeeds.
            if (fail && _number % 2 == 1)
            {
                throw new InvalidOperationException("odd instance");
            }
            return _number;
        }
    }
}

namespace Torritix.Obviria.ServiceShell.Configuration.Tests
{
    public class SystemInfoTests
    {
        /// <summary>
        /// Runs check with OBVIRIA_DMI_ID_PATH pointing at a fresh, uniquely named temp folder
        /// whose sys_vendor file holds vendor plus a newline; a null vendor leaves the folder
        /// empty, so the file is absent.
        /// </summary>
        private static void WithVendor(string vendor, Action check)
        {
            string folder = Path.Combine(Path.GetTempPath(), "obviria-dmi-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The variable is process-wide, which is one reason test parallelization is switched
            // off for the whole assembly.
            Environment.SetEnvironmentVariable("OBVIRIA_DMI_ID_PATH", folder);
            try
            {
                if (vendor != null)
                {
                    File.WriteAllText(Path.Combine(folder, "sys_vendor"), vendor + "\n");
                }
                check();
            }
            finally
            {
                // Cleared before the folder is deleted, and runs even when check throws, so later
                // tests never see this path.
                Environment.SetEnvironmentVariable("OBVIRIA_DMI_ID_PATH", null);
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Sets the static brand and GUI mode, reads the application info, and always resets both
        /// to Unknown and null so one assertion's setup never leaks into the next.
        /// </summary>
        private static ApplicationInfo AppInfoAs(BrandType brand, bool? showGui = null)
        {
            ClientInfo.Brand = brand;
            MVVOperatingMode.ShowGUI = showGui;
            try
            {
                return ClientApplicationInfo.GetAppInfo();
            }
            finally
            {
                ClientInfo.Brand = BrandType.Unknown;
                MVVOperatingMode.ShowGUI = null;
            }
        }

        [Fact]
        public void AppInfoFollowsTheBrand()
        {
            // A fresh store gives ServiceCfg empty temporary storage, so no custom identity from
            // an earlier test or from the machine applies.
            using (var store = new TestStore())
            {
                Assert.Equal("DebugClient", AppInfoAs(BrandType.Client).Name);
                // The E brand is compared as a whole: name E, version 1.0, no consent value.
                Assert.Equal(new ApplicationInfo("E", "1.0", null), AppInfoAs(BrandType.E));
                // An Unknown brand is expected to fall back to the same name as E.
                Assert.Equal("E", AppInfoAs(BrandType.Unknown).Name);
                Assert.Equal("TorritixCommandUpdate", AppInfoAs(BrandType.DCU).Name);
                // The same DCU brand yields a different name when GUI mode is explicitly false
                // instead of null.
                Assert.Equal("TorritixClientDeviceManagerUpdate", AppInfoAs(BrandType.DCU, false).Name);
                // With a recognised vendor in sys_vendor, the DU brand is expected to report the
                // DU version constant and a consent of true; with another vendor only the name is
                // checked.
                WithVendor("Torritix Inc.", () => Assert.Equal(new ApplicationInfo("Torritix Update", Constants.Client.DUVersion, true), AppInfoAs(BrandType.DU)));
                WithVendor("Other Vendor", () => Assert.Equal("Torritix Update", AppInfoAs(BrandType.DU).Name));
            }
        }

        [Fact]
        public void DisplayNameFollowsShowGui()
        {
            // With ShowGUI null the command name is expected, and true switches it to the
            // device-manager name; the property is set back to null afterwards for later tests.
            Assert.Equal("Torritix Command | Update", ClientApplicationInfo.AppDisplayName);
            MVVOperatingMode.ShowGUI = true;
            Assert.Equal("Torritix Client Device Manager | Update", ClientApplicationInfo.AppDisplayName);
            MVVOperatingMode.ShowGUI = null;
        }

        [Fact]
        public void ACompleteCustomIdentityWinsForUnknownEAndDU()
        {
            using (var store = new TestStore())
            {
                // Name and version alone are not enough, so the E brand still reports E.
                ServiceCfg.UpdateScheduler.ApplicationInfo.Name = "Custom";
                ServiceCfg.UpdateScheduler.ApplicationInfo.Version = "3.0";
                Assert.Equal("E", AppInfoAs(BrandType.E).Name);

                // Once consent and a blank notification address are also set, Unknown and DU take
                // the custom identity with no URI, since the address is whitespace, while DCU
                // keeps its own name.
                ServiceCfg.UpdateScheduler.ApplicationInfo.TelemetryConsent = false;
                ServiceCfg.UpdateScheduler.ApplicationInfo.NotificationUri = " ";
                var custom = new ApplicationInfo("Custom", "3.0", false);
                Assert.Equal(custom, AppInfoAs(BrandType.Unknown));
                Assert.Equal(custom, AppInfoAs(BrandType.DU));
                Assert.Equal("TorritixCommandUpdate", AppInfoAs(BrandType.DCU).Name);

                // A well-formed address is parsed into the E brand's NotificationUri, so E also
                // takes the custom identity.
                ServiceCfg.UpdateScheduler.ApplicationInfo.NotificationUri = "https://updates.test/notify";
                Assert.Equal(new Uri("https://updates.test/notify"), AppInfoAs(BrandType.E).NotificationUri);

                // An address that does not parse makes the custom identity drop away, and E
                // reports its own name again.
                ServiceCfg.UpdateScheduler.ApplicationInfo.NotificationUri = "http://[broken";
                Assert.Equal("E", AppInfoAs(BrandType.E).Name);
            }
        }

        [Fact]
        public void SystemManufacturerIsTorritixOrAlienwareByTheVendorElseUnknown()
        {
            // The vendor text is upper case here, so the match is expected to ignore case, both
            // for the direct lookup and for the one through the service.
            WithVendor("TORRITIX INC.", () =>
            {
                Assert.Equal(Constants.Manufacturer.Torritix, SystemManufacturer.GetSystemManufacturer());
                Assert.Equal(Constants.Manufacturer.Torritix, SystemManufacturer.GetSystemManufacturerViaService());
            });
            WithVendor("Alienware", () => Assert.Equal(Constants.Manufacturer.Alienware, SystemManufacturer.GetSystemManufacturerViaService()));
            WithVendor("Other Vendor", () => Assert.Equal(Constants.Manufacturer.Unknown, SystemManufacturer.GetSystemManufacturer()));
            // No sys_vendor file at all gives Unknown from both lookups.
            WithVendor(null, () =>
            {
                Assert.Equal(Constants.Manufacturer.Unknown, SystemManufacturer.GetSystemManufacturer());
                Assert.Equal(Constants.Manufacturer.Unknown, SystemManufacturer.GetSystemManufacturerViaService());
            });
        }

        [Fact]
        public void AFailureReadingTheManufacturerGivesUnknown()
        {
            WithVendor(null, () =>
            {
                // A folder where the vendor file should be cannot be read as a file.
                Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("OBVIRIA_DMI_ID_PATH"), "sys_vendor"));
                // The low-level read reports the failure as text containing Exception: rather than
                // throwing, and both manufacturer lookups turn that text into Unknown.
                Assert.Contains("Exception:", new WindowsManagement.Principal.ComputerSystem().GetManufacturer());
                Assert.Equal(Constants.Manufacturer.Unknown, SystemManufacturer.GetSystemManufacturer());
                Assert.Equal(Constants.Manufacturer.Unknown, SystemManufacturer.GetSystemManufacturerViaService());
            });
        }

        [Fact]
        public void MapToManufacturerNamesTorritixOrAlienwareFromTheVendorOrTheOemStrings()
        {
            // A lower-case vendor containing a recognised name maps to its canonical spelling; a
            // placeholder vendor falls back to the OEM strings, where any entry may match; an
            // unrecognised vendor comes back trimmed; a null vendor with no OEM strings gives
            // null.
            Assert.Equal("Alienware", ComputerSystemHelper.MapToManufacturer("alienware corp", null));
            Assert.Equal("Torritix", ComputerSystemHelper.MapToManufacturer("To Be Filled", new[] { "x", "torritix inc." }));
            Assert.Equal("Other Vendor", ComputerSystemHelper.MapToManufacturer("  Other Vendor ", new string[0]));
            Assert.Null(ComputerSystemHelper.MapToManufacturer(null, new string[0]));
        }

        [Fact]
        public void TheInvokerMakesANewInstanceAfterAFailureAndRetriesOnceWhenAsked()
        {
            // Reset so the instance numbers below start at 1.
            TestModule.FlakyService.Created = 0;
            var invoker = new ResilientServiceInvoker<TestModule.IFlakyService>("TestModule", new object());
            // Instance 1 is odd and throws, and the exception reaches the caller.
            Assert.Throws<InvalidOperationException>(() => invoker.Invoke(service => service.Call(true)));
            // The failed instance was replaced, so instance 2 answers even when asked to fail; the
            // next call, with fail false, reuses it and still returns 2.
            Assert.Equal(2, invoker.Invoke(service => service.Call(true)));
            Assert.Equal(2, invoker.Invoke(service => service.Call(false)));

            var retrying = new ResilientServiceInvoker<TestModule.IFlakyService>("TestModule", new object());
            // A new invoker makes instance 3, which throws; passing true retries once on a fresh
            // instance 4, whose number is returned.
            Assert.Equal(4, retrying.Invoke(service => service.Call(true), true));
        }

        [Fact]
        public void StartModeIsReadFromTheSetupValuesInTheRegistry()
        {
            // Notes whether the two parent keys existed, so cleanup removes only trees this test
            // created.
            bool hadSoftware, hadSystem;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft")) hadSoftware = key != null;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SYSTEM")) hadSystem = key != null;
            const string state = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State";
            const string setup = @"HKEY_LOCAL_MACHINE\SYSTEM\Setup";
            try
            {
                // Before any setup value exists, both properties throw ArgumentException.
                Assert.Throws<ArgumentException>(() => SystemStartMode.AuditMode);
                Assert.Throws<ArgumentException>(() => SystemStartMode.OOBEInProgress);

                // Registry.SetValue creates missing keys; a lower-case complete image state is not
                // audit mode, and an OOBEInProgress of 1 means in progress.
                Registry.SetValue(state, "ImageState", "image_state_complete");
                Registry.SetValue(setup, "OOBEInProgress", 1);
                Assert.False(SystemStartMode.AuditMode);
                Assert.True(SystemStartMode.OOBEInProgress);

                // An undeployable image state means audit mode, and a value of 2 is not treated as
                // in progress.
                Registry.SetValue(state, "ImageState", "IMAGE_STATE_UNDEPLOYABLE");
                Registry.SetValue(setup, "OOBEInProgress", 2);
                Assert.True(SystemStartMode.AuditMode);
                Assert.False(SystemStartMode.OOBEInProgress);
            }
            finally
            {
                // The false argument keeps a missing key from throwing during cleanup.
                if (!hadSoftware) Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft", false);
                if (!hadSystem) Registry.LocalMachine.DeleteSubKeyTree("SYSTEM", false);
            }
        }

        [Fact]
        public void TheQuietPeriodLastsAnHourAfterOobe()
        {
            using (var store = new TestStore())
            {
                // Timestamps 59 and 61 minutes in the past, in local time, sit on either side of
                // the one-hour boundary.
                ServiceCfg.UpdateScheduler.OOBECompleteTimestamp = DateTime.Now.AddMinutes(-59);
                Assert.True(SystemStartMode.QuietPeriodPostOOBE);
                ServiceCfg.UpdateScheduler.OOBECompleteTimestamp = DateTime.Now.AddMinutes(-61);
                Assert.False(SystemStartMode.QuietPeriodPostOOBE);
            }
        }

        [Fact]
        public void OSVersionIsThisMachinesVersion()
        {
            // The running OS version's string form is expected to come back unchanged.
            Assert.Equal(Environment.OSVersion.Version.ToString(), OperatingSystemInfo.GetOSVersion());
        }
    }
}
