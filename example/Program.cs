/*
 * Runs the library from start to finish as a console program. It first sets up configuration,
 * binds the Settings class to an XML file in the program's folder and sets the brand. It then
 * writes service settings and reads them back, queues a notification, and prints demo-mode, system
 * and start-mode details. Last, it secures the service folder and makes sure the client log file
 * exists. The setup steps come first because ConfigManager looks up each class's storage at every
 * read and write, so later calls must find a storage already bound.
 */
using System;
using System.IO;
using Torritix.Obviria.Configuration;
using Torritix.Obviria.Configuration.Storage;
using Torritix.Obviria.FrameworkCore.Utility;
using Torritix.Obviria.Logger;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.Update;
using Torritix.Obviria.UserSettings.Configuration;

namespace Example
{
    /// <summary>
    /// Uses the library the way the service does: configures it, then reads and writes settings.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            ConfigureConfiguration.Default();
            // The relative file name is resolved against the program's base directory; a missing
            // file reads as holding no values until the first write creates it.
            ConfigManager.Configure(typeof(Settings), new XmlFileStorage("UserSettings.cfg"));
            ClientInfo.Brand = BrandType.DU;

            ServiceCfg.LastCheckTimestamp = DateTime.Now;
            ServiceCfg.UpdateScheduler.CurrentUpdateState = AutoUpdateState.Scan;
            ServiceCfg.UserNameTracking.AddUserName(Environment.UserDomainName + "\\" + Environment.UserName);
            Console.WriteLine("Last check:           " + (DateTime)ServiceCfg.LastCheckTimestamp);
            Console.WriteLine("Update state:         " + (AutoUpdateState)ServiceCfg.UpdateScheduler.CurrentUpdateState);
            Console.WriteLine("Cache timeout:        " + (TimeSpan)ServiceCfg.Applicability.CacheTimeoutPeriod);
            Console.WriteLine("User names:           " + string.Join(", ", (string[])ServiceCfg.UserNameTracking.UserNames));

            var queue = ServiceCfg.UpdateScheduler.NotificationQueue;
            queue.Add(new PendingNotification(new ApplicationInfo("Example", "1.0", true)));
            // Assigning the list back calls the property's setter; adding to the list returned by
            // the getter does not by itself run that setter.
            ServiceCfg.UpdateScheduler.NotificationQueue = queue;
            Console.WriteLine("Queued notifications: " + ServiceCfg.UpdateScheduler.NotificationQueue.Count);

            Console.WriteLine("Demo mode:            " + ServiceCfg.DemoMode.IsEnabled);
            Console.WriteLine("Precedence demo mode: " + ServiceCfg.PrecedenceDemoMode.IsEnabled);
            Console.WriteLine("Event 1 blocked by user activity: " + ScheduledEventPolicy.IsBlockedByUserActivity(1));

            ApplicationInfo appInfo = ClientApplicationInfo.GetAppInfo();
            Console.WriteLine("Application:          " + appInfo.Name + " " + appInfo.Version);
            Console.WriteLine("Manufacturer:         " + SystemManufacturer.GetSystemManufacturer());
            Console.WriteLine("Via the module:       " + SystemManufacturer.GetSystemManufacturerViaService());
            Console.WriteLine("OS version:           " + OperatingSystemInfo.GetOSVersion());
            Console.WriteLine("OOBE quiet period:    " + SystemStartMode.QuietPeriodPostOOBE);
            // AuditMode can throw ArgumentException; its message is printed in place of the value
            // so the rest of Main still runs.
            try
            {
                Console.WriteLine("Audit mode:           " + SystemStartMode.AuditMode);
            }
            catch (ArgumentException e)
            {
                Console.WriteLine("Audit mode:           " + e.Message);
            }

            ILog logger = LogManager.GetLogger(typeof(Program));
            var serviceFolder = new DirectoryInfo(FilePathUtility.UpdateServiceFullPath);
            // The result is kept for the status line below, and the same logger is handed to every
            // security call that follows.
            bool secured = SecureFileUtility.SecureDirectoryTree(serviceFolder, logger: logger);
            SecureFileUtility.ReportSecureDirectoryTreeResults(logger, "service");
            SecureFileUtility.SetExplicitSecurity(Path.Combine(serviceFolder.FullName, "Shared"), serviceFolder.FullName, logger: logger);
            SecureFileUtility.EnsureClientLogFile(logger);
            Console.WriteLine("Service folder:       " + serviceFolder.FullName + (secured ? " secured" : " not secured (see the log)"));
            // File.Exists runs right after EnsureClientLogFile, so the line shows whether the
            // configured log path is actually there.
            Console.WriteLine("Client log file:      " + (string)Settings.General.ClientLogPathName + " exists: " + File.Exists(Settings.General.ClientLogPathName));
        }
    }
}
