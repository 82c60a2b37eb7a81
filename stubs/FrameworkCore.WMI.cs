// STAND-IN for Torritix.Obviria.FrameworkCore.WMI, the framework's wrappers of WMI (Windows'
// management service), which is not on these machines. It reads this machine instead: the vendor
// from the DMI data Linux shows in sysfs (sys_vendor in /sys/class/dmi/id, or in the folder that
// OBVIRIA_DMI_ID_PATH names), no OEM strings, and the OS version from Environment.OSVersion.
namespace Torritix.Obviria.FrameworkCore.WMI
{
    using System;
    using System.IO;

    public class ComputerSystem
    {
        public string Manufacturer { get; private set; }

        public string[] OEMStringArray { get; private set; }

        /// <summary>
        /// This machine; Manufacturer is null when the machine shows no vendor.
        /// </summary>
        public static ComputerSystem[] GetInstances()
        {
            string folder = Environment.GetEnvironmentVariable("OBVIRIA_DMI_ID_PATH") ?? "/sys/class/dmi/id";
            string vendor = null;
            try
            {
                vendor = File.ReadAllText(Path.Combine(folder, "sys_vendor")).TrimEnd('\n');
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
            return new[] { new ComputerSystem { Manufacturer = vendor, OEMStringArray = new string[0] } };
        }
    }

    public class Win32_OperatingSystem
    {
        public string Version { get; private set; }

        public static Win32_OperatingSystem[] GetInstances()
        {
            return new[] { new Win32_OperatingSystem { Version = Environment.OSVersion.Version.ToString() } };
        }
    }
}
