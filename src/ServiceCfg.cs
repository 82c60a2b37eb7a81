/*
 * Typed, static access to service settings. Each property hands a ConfigHandler, obtained from
 * ConfigManager for the outer class or for one of its nested classes, a default value (and
 * sometimes an explicit name) on read, and stores values with @default: false on write. Most
 * properties only pass values through. A few add logic: converting timestamps between local time
 * and UTC, expanding and rooting an install path, creating directories when a path is read,
 * checking a cache timeout against a range, and turning notifications into JSON and back. The only
 * ordering effect is that reading the scheduler path properties creates folders on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torritix.Obviria.Configuration;
using Torritix.Obviria.FrameworkCore.Serialization;
using Torritix.Obviria.FrameworkCore.Utility;

namespace Torritix.Obviria.ServiceShell.Configuration
{
    /// <summary>
    /// Holds the service-wide settings directly and groups the rest into nested static classes.
    /// Each nested class asks ConfigManager for a handler keyed by its own type.
    /// </summary>
    public static class ServiceCfg
    {
        /// <summary>
        /// Passed as the default to UpdateScheduler.AppHeartbeatInterval; changing it changes what
        /// that property returns when the handler falls back to its default.
        /// </summary>
        private const int APPHEARTBEATEVENT_INTERVAL = 14;
        /// <summary>
        /// Passed as the default to UpdateScheduler.BKCEventsInterval, in the same way as the
        /// heartbeat constant above.
        /// </summary>
        private const int BKCEVENTS_INTERVAL = 7;
        /// <summary>
        /// Handler for the properties declared directly on ServiceCfg. Every nested class declares
        /// its own field with this same name, which hides this one inside that class, so a nested
        /// property always reads through its own handler.
        /// </summary>
        private static readonly ConfigHandler _ConfigHandler = ConfigManager.GetHandler(typeof(ServiceCfg), null);
        
        /// <summary>
        /// Relative path, so it resolves against whatever base directory the caller combines it
        /// with or against the current directory.
        /// </summary>
        public const string ModulePath = @".\Service";

        /// <summary>
        /// Default for ICRootDir, and the first segment of the default for ICHostExecutablePath.
        /// </summary>
        private const string IC_ROOT_DIR = "InvColPC";
        private const string IC_HOSTEXE_PATH = "invcol.exe";
        /// <summary>
        /// Shared by the getter and setter of CustomCatalogHashValues, so both sides use one
        /// default.
        /// </summary>
        internal static readonly string DEFAULT_CATALOG_HASH_VALUES = string.Empty;
        private static bool DEFAULT_CATALOG_HASH_CHECK = false;

        public static ConfigValue<string> LastServiceStartVersion
        {
            get { return _ConfigHandler.Get(currentAssemblyVersion.ToString(), "LastServiceStartVersion"); }
            set { _ConfigHandler.Set(value, @default: false, args: "LastServiceStartVersion"); }
        }
        public static ConfigValue<string> LastICVersion
        {
            get { return _ConfigHandler.Get("0.0.0.0", "LastICVersion"); }
            set { _ConfigHandler.Set(value, @default: false, args: "LastICVersion"); }
        }
        public static ConfigValue<string> ICRootDir
        {
            get { return _ConfigHandler.Get<string>(IC_ROOT_DIR); }
            // The setter gives UpdateDefaultStatus the same constant the getter uses as its
            // default; keep the two in step if the default changes.
            set { _ConfigHandler.Set(value.UpdateDefaultStatus(IC_ROOT_DIR), @default: false); }
        }
        public static ConfigValue<string> ICHostExecutablePath
        {
            // Path.Combine joins the two constants into the relative path "InvColPC\invcol.exe" on
            // Windows, which serves as the default.
            get { return _ConfigHandler.Get<string>(Path.Combine(IC_ROOT_DIR, IC_HOSTEXE_PATH)); }
            set { _ConfigHandler.Set(value.UpdateDefaultStatus(Path.Combine(IC_ROOT_DIR, IC_HOSTEXE_PATH)), @default: false); }
        }
        public static ConfigValue<string> InstallPath
        {
            get
            {
                // Read-only; the raw value is read with an empty-string default.
                var unprocessedValue = _ConfigHandler.Get(String.Empty);
                // Blank or whitespace yields an empty string. Otherwise environment variables such
                // as %ProgramFiles% are expanded first, and Path.GetFullPath then roots the
                // result: a relative value is resolved against the process's current directory,
                // and ".." segments are collapsed.
                return string.IsNullOrWhiteSpace(unprocessedValue) ? String.Empty : Path.GetFullPath(Environment.ExpandEnvironmentVariables(unprocessedValue));
            }
        }
        /// <summary>
        /// Read-only, with a default of true.
        /// </summary>
        public static ConfigValue<bool> RegisterAllModulesUponStartup { get { return _ConfigHandler.Get<bool>(true); } }

        /// <summary>
        /// Builds a new DemoMode from the stored inventory file value on each read, so the result
        /// reflects the setting at the moment of the call.
        /// </summary>
        public static DemoMode DemoMode { get { return new DemoMode(DemoModeInventoryFile); } }
        private static ConfigValue<string> DemoModeInventoryFile { get { return _ConfigHandler.Get(string.Empty, "DemoMode"); } }

        private static ConfigValue<string> PrecedenceDemoModeCatalogPath { get { return _ConfigHandler.Get(string.Empty, "PrecedenceDemoMode"); } }

        /// <summary>
        /// Like DemoMode, this creates a new object on each read, from the catalog path stored
        /// under the name "PrecedenceDemoMode".
        /// </summary>
        public static PrecedenceDemoMode PrecedenceDemoMode { get { return new PrecedenceDemoMode(PrecedenceDemoModeCatalogPath); } }
        /// <summary>
        /// Any nonzero stored number counts as true, so 1 and 7 both give true and only 0, the
        /// default, gives false.
        /// </summary>
        public static bool DisableHostCheck { get { return DisableHostCheckUint != 0; } }
        private static ConfigValue<uint> DisableHostCheckUint { get { return _ConfigHandler.Get(0u, "DisableHostCheck"); } }

        /// <summary>
        /// Same rule as DisableHostCheck: nonzero means true, and the default 0 means false.
        /// </summary>
        public static bool DisableProxyCheck { get { return DisableProxyCheckUint != 0; } }
        private static ConfigValue<uint> DisableProxyCheckUint { get { return _ConfigHandler.Get(0u, "DisableProxyCheck"); } }

        // URL where files can be downloaded during Demo Mode
        public static ConfigValue<string> DemoModeResourceLocation { get { return _ConfigHandler.Get(string.Empty); } }
        /// <summary>
        /// Stored in UTC and returned in local time; the unset default is passed through without
        /// conversion.
        /// </summary>
        public static ConfigValue<DateTime> LastUpdateTimestamp
        {
            get
            {
                // DEFAULT_DATETIME acts as the "never set" marker. Comparing against it lets the
                // getter return the default unchanged rather than shifting it by the local offset.
                var value = _ConfigHandler.Get(DEFAULT_DATETIME);
                if ((DateTime)value == DEFAULT_DATETIME)
                    return value;
                // ToLocalTime treats a value whose Kind is Unspecified as UTC, so a stored value
                // without a kind is still shifted to local time.
                return ((DateTime)value).ToLocalTime();
            }
            set
            {
                // Normalising to UTC before storing keeps the stored value independent of the
                // machine's time zone; the getter reverses the conversion.
                value = ((DateTime)value).ToUniversalTime();
                _ConfigHandler.Set(value, @default: false);
            }
        }
        /// <summary>
        /// Follows the same rules as LastUpdateTimestamp: UTC in storage, local time on read, and
        /// the default returned unchanged.
        /// </summary>
        public static ConfigValue<DateTime> LastCheckTimestamp
        {
            get
            {
                var value = _ConfigHandler.Get(DEFAULT_DATETIME);
                if ((DateTime)value == DEFAULT_DATETIME)
                    return value;
                return ((DateTime)value).ToLocalTime();
            }
            set
            {
                value = ((DateTime)value).ToUniversalTime();
                _ConfigHandler.Set(value, @default: false);
            }
        }
        /// <summary>
        /// Unlike the two timestamps above, this value is stored and returned without any time-zone
        /// conversion.
        /// </summary>
        public static ConfigValue<DateTime> RequiredRebootPending
        {
            get { return _ConfigHandler.Get(DEFAULT_DATETIME); }
            set { _ConfigHandler.Set(value, @default: false); }
        }
        /// <summary>
        /// Same plain pass-through as RequiredRebootPending, with DEFAULT_DATETIME as the default.
        /// </summary>
        public static ConfigValue<DateTime> PrescribedUpdateRebootPending
        {
            get { return _ConfigHandler.Get(DEFAULT_DATETIME); }
            set { _ConfigHandler.Set(value, @default: false); }
        }
        /// <summary>
        /// new DateTime() equals DateTime.MinValue, with Kind Unspecified. Because this field is
        /// read only inside getters and setters, its later position in the class has no effect on
        /// the value they see.
        /// </summary>
        private static readonly DateTime DEFAULT_DATETIME = new DateTime();

        /// <summary>
        /// No time-zone conversion is applied to this timestamp in either direction.
        /// </summary>
        public static ConfigValue<DateTime> CatalogTimestamp
        {
            get { return _ConfigHandler.Get(DEFAULT_DATETIME); }
            set { _ConfigHandler.Set<DateTime>(value, @default: false); }
        }

        /// <summary>
        /// Empty by default. The setter passes the same default constant to UpdateDefaultStatus.
        /// </summary>
        public static ConfigValue<string> CustomCatalogHashValues
        {
            get { return _ConfigHandler.Get(DEFAULT_CATALOG_HASH_VALUES); }
            set { _ConfigHandler.Set(value.UpdateDefaultStatus(DEFAULT_CATALOG_HASH_VALUES), @default: false); }
        }

        /// <summary>
        /// False by default; the setter and getter share DEFAULT_CATALOG_HASH_CHECK.
        /// </summary>
        public static ConfigValue<bool> DisableCustomCatalogHashValueCheck
        {
            get { return _ConfigHandler.Get(DEFAULT_CATALOG_HASH_CHECK); }
            set { _ConfigHandler.Set(value.UpdateDefaultStatus(DEFAULT_CATALOG_HASH_CHECK), @default: false); }
        }

        public static ConfigValue<bool> OverrideDisableXMLCatalog
        {
            get { return _ConfigHandler.Get(false); }
            set { _ConfigHandler.Set(value.UpdateDefaultStatus(false), @default: false); }
        }

        /// <summary>
        /// Read-only and computed rather than stored. It is true if the user setting
        /// General.EnableCatalogXML is on or OverrideDisableXMLCatalog is set, so the override can
        /// enable XML even when the user setting is off.
        /// </summary>
        public static ConfigValue<bool> IsXMLEnabled
        {
            get { return (bool)Torritix.Obviria.UserSettings.Configuration.Settings.General.EnableCatalogXML || (bool)OverrideDisableXMLCatalog; }
        }

        public static ConfigValue<string> PreviousCatalogPath
        {
            get { return _ConfigHandler.Get(string.Empty); }
            set { _ConfigHandler.Set(value.UpdateDefaultStatus(string.Empty), @default: false); }
        }

        /// <summary>
        /// Inside ServiceCfg the name Settings binds to the nested ServiceCfg.Settings class, so
        /// this is the version of the assembly that contains this class.
        /// </summary>
        private static Version currentAssemblyVersion = typeof(Settings).Assembly.GetName().Version;
        /// <summary>
        /// Best-known-configuration settings, kept under a handler keyed by this nested type.
        /// </summary>
        public static class BestKnownCfg
        {
            private static readonly ConfigHandler _ConfigHandler = ConfigManager.GetHandler(typeof(BestKnownCfg), null);
            public static ConfigValue<bool> BkcCompliant
            {
                get { return _ConfigHandler.Get(false); }
                set { _ConfigHandler.Set(value.UpdateDefaultStatus(false), @default: false); }
            }
            public static ConfigValue<string> NotInstalledBkcUpdatesJson
            {
                get { return _ConfigHandler.Get(string.Empty); }
                set { _ConfigHandler.Set(value.UpdateDefaultStatus(string.Empty), @default: false); }
            }
            public static ConfigValue<string> PenetrationRate
            {
                get { return _ConfigHandler.Get(string.Empty); }
                set { _ConfigHandler.Set(value.UpdateDefaultStatus(string.Empty), @default: false); }
            }
            public static ConfigValue<DateTime> BKCComplianceComputedTime
            {
                // DateTime.MinValue is the same value as DEFAULT_DATETIME used by
                // LastScannedTimestamp below.
                get { return _ConfigHandler.Get(DateTime.MinValue); }
                set { _ConfigHandler.Set(value.UpdateDefaultStatus(DateTime.MinValue), @default: false); }
            }

            public static ConfigValue<DateTime> LastScannedTimestamp
            {
                get { return _ConfigHandler.Get(DEFAULT_DATETIME); }
                set { _ConfigHandler.Set(value.UpdateDefaultStatus(DEFAULT_DATETIME), @default: false); }
            }
        }


        /// <summary>
        /// Keeps a persisted list of distinct short user names, normalised by AddUserName.
        /// </summary>
        public static class UserNameTracking
        {
            private static readonly ConfigHandler _ConfigHandler = ConfigManager.GetHandler(typeof(UserNameTracking), null);
            /// <summary>
            /// Null or empty input is ignored. Otherwise the name is lowercased, any domain prefix
            /// is dropped, and the result is appended to UserNames only if it is not already there.
            /// </summary>
            public static void AddUserName(string userName)
            {
                if (!string.IsNullOrEmpty(userName))
                {
                    userName = userName.ToLower(); //username is always lowercase, but we'll make sure all usernames are stored in the same case.
                    // Split on backslashes keeps the last segment, so "CORP\Alice" becomes
                    // "alice". A name without a backslash is kept whole.
                    var parts = userName.Split('\\');
                    if (parts != null)
                    {
                        userName = parts.Last();
                    }

                    // Reads the stored array into a list, checks it with an exact string
                    // comparison, and writes the full array back only when a new name was added.
                    var userNames = ((string[])UserNames).ToList();
                    if (!userNames.Contains(userName))
                    {
                        userNames.Add(userName);
                        UserNames = userNames.ToArray();
                    }
                }
            }
            public static ConfigValue<string[]> UserNames
            {
                get
                {
                    // The default comes from a factory that builds a new empty array, rather than
                    // from a shared instance.
                    return _ConfigHandler.Get(() =>
                    {
                        return new string[0];
                    });
                }
                set { _ConfigHandler.Set(value, @default: false); }
            }
        }

        /// <summary>
        /// Read-only timeouts for the worker processes, each parsed from an "hh:mm:ss" string.
        /// </summary>
        public static class ProcessIsolation
        {
            private static readonly ConfigHandler _ConfigHandler = ConfigManager.GetHandler(typeof(ProcessIsolation), null);
            public static ConfigValue<TimeSpan> WorkerIdleTimeout
            {
                // "00:01:00" parses to one minute; WorkerStartTimeout uses the same default.
                get { return _ConfigHandler.Get(TimeSpan.Parse("00:01:00")); }
            }
            public static ConfigValue<TimeSpan> WorkerStartTimeout
            {
                get { return _ConfigHandler.Get(TimeSpan.Parse("00:01:00")); }
            }
            public static ConfigValue<TimeSpan> FullHostIdleTimeout
            {
                // "00:02:00" parses to two minutes.
                get { return _ConfigHandler.Get(TimeSpan.Parse("00:02:00")); }
            }
        }
        /// <summary>
        /// A single read-only idle timeout with a three-minute default.
        /// </summary>
        public static class Loader
        {
            private static readonly ConfigHandler _ConfigHandler = ConfigManager.GetHandler(typeof(Loader), null);

            public static ConfigValue<TimeSpan> IdleTimeout
            {
                get { return _ConfigHandler.Get(TimeSpan.Parse("00:03:00")); }
            }
        }
        /// <summary>
        /// Four read-only timeouts, each defaulting to three minutes.
        /// </summary>
        public static class ModuleContainer
        {
            private static readonly ConfigHandler _ConfigHandler = ConfigManager.GetHandler(typeof(ModuleContainer), null);

            public static ConfigValue<TimeSpan> OpenTimeout
            {
                get { return _ConfigHandler.Get(TimeSpan.Parse("00:03:00")); }
            }
            public static ConfigValue<TimeSpan> CloseTimeout
            {
                get { return _ConfigHandler.Get(TimeSpan.Parse("00:03:00")); }
            }
            public static ConfigValue<TimeSpan> ReceiveTimeout
            {
                get { return _ConfigHandler.Get(TimeSpan.Parse("00:03:00")); }
            }
            public static ConfigValue<TimeSpan> SendTimeout
            {
                get { return _ConfigHandler.Get(TimeSpan.Parse("00:03:00")); }
            }
        }
        /// <summary>
        /// The same four timeouts as ModuleContainer, but each defaulting to ten minutes, under a
        /// separate handler.
        /// </summary>
        public static class Service
        {
            private static readonly ConfigHandler _ConfigHandler = ConfigManager.GetHandler(typeof(Service), null);
            public static ConfigValue<TimeSpan> OpenTimeout
            {
                get { return _ConfigHandler.Get(TimeSpan.Parse("00:10:00")); }
            }
            public static ConfigValue<TimeSpan> CloseTimeout
            {
                get { return _ConfigHandler.Get(TimeSpan.Parse("00:10:00")); }
            }
            public static ConfigValue<TimeSpan> ReceiveTimeout
            {
                get { return _ConfigHandler.Get(TimeSpan.Parse("00:10:00")); }
            }
            public static ConfigValue<TimeSpan> SendTimeout
            {
                get { return _ConfigHandler.Get(TimeSpan.Parse("00:10:00")); }
            }
        }
        /// <summary>
        /// Holds two JSON strings that are stored and returned as-is; parsing them is left to
        /// callers. Empty is the default for both.
        /// </summary>
        public static class IgnoreList
        {
            private static readonly ConfigHandler _ConfigHandler =
                ConfigManager.GetHandler(typeof(IgnoreList), null);

            public static ConfigValue<string> IsvLocksJson
            {
                get { return _ConfigHandler.Get(string.Empty); }
                set { _ConfigHandler.Set(value, @default: false); }
            }
            public static ConfigValue<string> InstalledUpdateJson
            {
                get { return _ConfigHandler.Get(string.Empty); }
                set { _ConfigHandler.Set(value, @default: false); }
            }
        }
        /// <summary>
        /// Scheduler and notification state. Most entries are plain stored values; a few compute
        /// file paths or convert notifications to and from JSON.
        /// </summary>
        public static class UpdateScheduler
        {
            private static readonly ConfigHandler _ConfigHandler = ConfigManager.GetHandler(typeof(UpdateScheduler), null);

            #region Scheduler Items
            /// <summary>
            /// Read-only file name, which ServiceSchedulerStorageFullPath combines with
            /// SchedulerPath to build its default.
            /// </summary>
            public static ConfigValue<string> SchedulerStoreFileName { get { return _ConfigHandler.Get("UpdateScheduler.dat"); } }

            public static ConfigValue<string> SchedulerPath
            {
                // The default is produced by a lambda from FilePathUtility.UpdateServiceFullPath
                // plus "Scheduler", rather than fixed when the class loads.
                get { return _ConfigHandler.Get(() => Path.Combine(FilePathUtility.UpdateServiceFullPath, "Scheduler")); }
            }

            public static ConfigValue<string> ServiceSchedulerStorageFullPath
            {
                get
                {
                    // Reading this property creates the scheduler folder, and the folder of the
                    // returned path, as a side effect, so it exists before the store file is opened.
                    if (!Directory.Exists(SchedulerPath))
                        Directory.CreateDirectory(SchedulerPath);

                    // The default is SchedulerPath joined with SchedulerStoreFileName, for example
                    // "<service path>\Scheduler\UpdateScheduler.dat", but a stored value may point
                    // elsewhere.
                    ConfigValue<string> storagePath = _ConfigHandler.Get(Path.Combine(SchedulerPath, SchedulerStoreFileName));
                    // The parent folder of the resolved path is also created, which covers a
                    // stored path outside SchedulerPath. A relative stored value is first rooted
                    // against the current directory. CreateDirectory does nothing when the folder
                    // already exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(storagePath)));
                    return storagePath;
                }
            }

            public static ConfigValue<string> PreviousSchedulerStoreFileName { get { return _ConfigHandler.Get("Scheduler.dat"); } }
            /// <summary>
            /// Reading this property creates the user-settings ClientFullPath folder if it is
            /// missing, then returns a path to "Scheduler.dat" inside it by default.
            /// </summary>
            public static ConfigValue<string> PreviousSchedulerStorageFullPath
            {
                get
                {
                    if (!Directory.Exists(Torritix.Obviria.UserSettings.Configuration.Settings.General.ClientFullPath))
                        Directory.CreateDirectory(Torritix.Obviria.UserSettings.Configuration.Settings.General.ClientFullPath);

                    return _ConfigHandler.Get(Path.Combine(Torritix.Obviria.UserSettings.Configuration.Settings.General.ClientFullPath, PreviousSchedulerStoreFileName));
                }
            }
            public static ConfigValue<AutoUpdateState> CurrentUpdateState
            {
                // WaitForScan is the default state. The setter gives UpdateDefaultStatus the same
                // value.
                get { return _ConfigHandler.Get(AutoUpdateState.WaitForScan); }
                set { _ConfigHandler.Set(value.UpdateDefaultStatus(AutoUpdateState.WaitForScan), @default: false); }
            }
            public static ConfigValue<string> DeferralInstallInterval
            {
                get { return _ConfigHandler.Get(string.Empty); }
                set { _ConfigHandler.Set(value.UpdateDefaultStatus(string.Empty), @default: false); }
            }
            public static ConfigValue<string> MaximumDeferralInstallTime
            {
                get { return _ConfigHandler.Get(string.Empty); }
                set { _ConfigHandler.Set(value.UpdateDefaultStatus(string.Empty), @default: false); }
            }
            public static ConfigValue<string> DeferralNotificationsTimestamp
            {
                get { return _ConfigHandler.Get(string.Empty); }
                set { _ConfigHandler.Set(value.UpdateDefaultStatus(string.Empty), @default: false); }
            }
            /// <summary>
            /// Object view of PendingNotificationJson: an empty string maps to null, and any other
            /// value is deserialized.
            /// </summary>
            public static PendingNotification PendingNotification
            {
                get
                {
                    // Only an exact empty string counts as unset here, and a deserialization
                    // failure is not caught, unlike NotificationQueue.
                    return PendingNotificationJson != string.Empty ? Json.Deserialize<PendingNotification>(PendingNotificationJson) : null;
                }
                set
                {
                    // Null stores ConfigValue<string>.Default instead of JSON, which the getter
                    // then treats as no pending notification.
                    PendingNotificationJson = value != null ? (ConfigValue<string>)Json.Serialize<PendingNotification>(value) : ConfigValue<string>.Default;
                }
            }
            private static ConfigValue<string> PendingNotificationJson
            {
                get { return _ConfigHandler.Get(string.Empty); }
                set { _ConfigHandler.Set(value, @default: false); }
            }
            /// <summary>
            /// Each read returns a newly built list. Changes to it persist only when the list is
            /// assigned back through the setter.
            /// </summary>
            public static List<PendingNotification> NotificationQueue
            {
                get
                {
                    var json = NotificationQueueJson;
                    // Null or empty JSON yields an empty list.
                    if (string.IsNullOrEmpty(json))
                    {
                        return new List<PendingNotification>();
                    }

                    try
                    {
                        // A JSON null result is also replaced by an empty list.
                        return Json.Deserialize<List<PendingNotification>>(json) ?? new List<PendingNotification>();
                    }
                    catch
                    {
                        // Any exception while deserializing yields an empty list, so unreadable
                        // JSON reads as an empty queue until the next assignment overwrites it.
                        return new List<PendingNotification>();
                    }
                }
                set
                {
                    // Null and an empty list are both stored as the default, so an empty queue is
                    // never written as "[]".
                    NotificationQueueJson = value != null && value.Count > 0 ? (ConfigValue<string>)Json.Serialize<List<PendingNotification>>(value) : ConfigValue<string>.Default;
                }
            }
            private static ConfigValue<string> NotificationQueueJson
            {
                get { return _ConfigHandler.Get(string.Empty); }
                set { _ConfigHandler.Set(value, @default: false); }
            }
            public static ConfigValue<string> PendingInstallPackages
            {
                get { return _ConfigHandler.Get(string.Empty); }
                set { _ConfigHandler.Set(value, @default: false); }
            }
            public static ConfigValue<string[]> SelfUpdateInstalledReleaseIdArray
            {
                // The default is null rather than an empty array, so callers must handle null when
                // nothing has been stored.
                get { return _ConfigHandler.Get<string[]>(null); }
                set { _ConfigHandler.Set(value.UpdateDefaultStatus(null), @default: false); }
            }
            public static ConfigValue<bool> IsScheduledSelfUpdate
            {
                get { return _ConfigHandler.Get(false); }
                set { _ConfigHandler.Set(value.UpdateDefaultStatus(false), @default: false); }
            }
            public static ConfigValue<int> SelfUpdatePID
            {
                get { return _ConfigHandler.Get(0); }
                set { _ConfigHandler.Set(value.UpdateDefaultStatus(0), @default: false); }
            }
            public static ConfigValue<int> RetryCountIndex
            {
                get { return _ConfigHandler.Get(0); }
                set { _ConfigHandler.Set(value.UpdateDefaultStatus(0), @default: false); }
            }
            public static ConfigValue<bool> LastKnownSchedulerRetryEnabled
            {
                get { return _ConfigHandler.Get(false); }
                set { _ConfigHandler.Set(value.UpdateDefaultStatus(false), @default: false); }
            }
            public static ConfigValue<string> LastKnownSchedulerRetryCount
            {
                // The retry count ("3") and the maximum retry interval ("1") below are stored as
                // strings; callers parse them.
                get { return _ConfigHandler.Get("3"); }
                set { _ConfigHandler.Set(value.UpdateDefaultStatus("3"), @default: false); }
            }
            public static ConfigValue<string> LastKnownSchedulerMaxRetryInterval
            {
                get { return _ConfigHandler.Get("1"); }
                set { _ConfigHandler.Set(value.UpdateDefaultStatus("1"), @default: false); }
            }
            public static ConfigValue<bool> NotificationInstallRetryRequested
            {
                get { return _ConfigHandler.Get(false); }
                set { _ConfigHandler.Set(value.UpdateDefaultStatus(false), @default: false); }
            }
            public static ConfigValue<string> NotificationInstallFailureReason
            {
                get { return _ConfigHandler.Get(string.Empty); }
                set { _ConfigHandler.Set(value.UpdateDefaultStatus(string.Empty), @default: false); }
            }
            /// <summary>
            /// Read-only defaults of 3 here and 1 for DailyUpdateIntervalDays; they can only be
            /// changed outside this class.
            /// </summary>
            public static ConfigValue<int> AutoUpdateIntervalDays
            {
                get { return _ConfigHandler.Get(3); }
            }
            public static ConfigValue<int> DailyUpdateIntervalDays
            {
                get { return _ConfigHandler.Get(1); }
            }
            public static ConfigValue<RemindMeLaterInterval> RemindMeLaterIntervalHours
            {
                // OneHour is the default enum value, and the setter passes the same value to
                // UpdateDefaultStatus.
                get { return _ConfigHandler.Get(RemindMeLaterInterval.OneHour); }
                set { _ConfigHandler.Set(value.UpdateDefaultStatus(RemindMeLaterInterval.OneHour), @default: false); }
            }
            public static ConfigValue<int> RestartDeferralRemaining
            {
                get { return _ConfigHandler.Get(0); }
                set { _ConfigHandler.Set(value.UpdateDefaultStatus(0), @default: false); }
            }
            public static ConfigValue<string> RestartDeferralTimestamps
            {
                get { return _ConfigHandler.Get(string.Empty); }
                set { _ConfigHandler.Set(value.UpdateDefaultStatus(string.Empty), @default: false); }
            }
            public static ConfigValue<string> MaximumDeferralRestartTime
            {
                get { return _ConfigHandler.Get(string.Empty); }
                set { _ConfigHandler.Set(value.UpdateDefaultStatus(string.Empty), @default: false); }
            }
            public static ConfigValue<PrescribedRemindMeLaterInterval> PrescribedRemindMeLaterIntervalMinutes
            {
                get { return _ConfigHandler.Get(PrescribedRemindMeLaterInterval.Minutes00); }
                set { _ConfigHandler.Set(value, @default: false); }
            }

            public static ConfigValue<bool> IsMandatoryUpdatesRebootPending
            {
                get { return _ConfigHandler.Get(false); }
                set { _ConfigHandler.Set(value, @default: false); }
            }

            /// <summary>
            /// Read-only, defaulting to APPHEARTBEATEVENT_INTERVAL (14); BKCEventsInterval below
            /// defaults to BKCEVENTS_INTERVAL (7).
            /// </summary>
            public static ConfigValue<int> AppHeartbeatInterval
            {
                get { return _ConfigHandler.Get(APPHEARTBEATEVENT_INTERVAL); }
            }

            public static ConfigValue<int> BKCEventsInterval
            {
                get { return _ConfigHandler.Get(BKCEVENTS_INTERVAL); }
            }
            /// <summary>
            /// Nested inside UpdateScheduler but keyed by its own type, so its _ConfigHandler hides
            /// UpdateScheduler's and its values are kept apart.
            /// </summary>
            public static class ApplicationInfo
            {
                private static readonly ConfigHandler _ConfigHandler = ConfigManager.GetHandler(typeof(ApplicationInfo), null);
                public static ConfigValue<bool> AutoUpdateUserConsent
                {
                    get { return _ConfigHandler.Get(false); }
                    set { _ConfigHandler.Set(value, @default: false); }
                }
                public static ConfigValue<string> Name
                {
                    get { return _ConfigHandler.Get<string>(null); }
                    set { _ConfigHandler.Set(value, @default: false); }
                }
                public static ConfigValue<string> Version
                {
                    get { return _ConfigHandler.Get<string>(null); }
                    set { _ConfigHandler.Set(value, @default: false); }
                }
                /// <summary>
                /// A nullable bool, so three states can be told apart: null when nothing is stored,
                /// plus explicit true and false.
                /// </summary>
                public static ConfigValue<bool?> TelemetryConsent
                {
                    get { return _ConfigHandler.Get<bool?>(null); }
                    set { _ConfigHandler.Set(value, @default: false); }
                }
                public static ConfigValue<string> NotificationUri
                {
                    get { return _ConfigHandler.Get<string>(null); }
                    set { _ConfigHandler.Set(value, @default: false); }
                }
            }
            /// <summary>
            /// Reboot tracking under its own handler, which again hides UpdateScheduler's.
            /// </summary>
            public static class Boot
            {
                private static readonly ConfigHandler _ConfigHandler = ConfigManager.GetHandler(typeof(Boot), null);
                public static ConfigValue<DateTime> LastRebootTimestamp
                {
                    get { return _ConfigHandler.Get(DEFAULT_DATETIME); }
                    set { _ConfigHandler.Set(value, @default: false); }
                }
                public static ConfigValue<int> BootCounter
                {
                    get { return _ConfigHandler.Get(0); }
                    set { _ConfigHandler.Set(value, @default: false); }
                }
                /// <summary>
                /// Read-only thresholds: 1 for this one and 3 for DCUBootThreshold below.
                /// </summary>
                public static ConfigValue<int> DUBootThreshold
                {
                    get { return _ConfigHandler.Get(1); }
                }
                public static ConfigValue<int> DCUBootThreshold
                {
                    get { return _ConfigHandler.Get(3); }
                }
            }
            /// <summary>
            /// The default of 5 is a double, so fractional minutes such as 0.5 can be stored.
            /// </summary>
            public static ConfigValue<double> FirstScanDelayMinutes { get { return _ConfigHandler.Get(5d); } }

            public static ConfigValue<bool> IsFirstScanAfterOOBEPending
            {
                get { return _ConfigHandler.Get(false); }
                set { _ConfigHandler.Set(value, @default: false); }
            }

            /// <summary>Serialized List of InterruptedOperation</summary>
            public static ConfigValue<string> InterruptedOperations
            {
                get { return _ConfigHandler.Get(string.Empty); }
                set { _ConfigHandler.Set(value.UpdateDefaultStatus(string.Empty), @default: false); }
            }

            public static ConfigValue<string> BaseDownloadLocationForPendingUpdates
            {
                get { return _ConfigHandler.Get(string.Empty); }
                set { _ConfigHandler.Set(value, @default: false); }
            }

            public static ConfigValue<bool> IgnoreOOBE
            {
                get { return _ConfigHandler.Get(false); }
                set { _ConfigHandler.Set(value.UpdateDefaultStatus(false), @default: false); }
            }

            public static ConfigValue<DateTime> OOBECompleteTimestamp
            {
                get { return _ConfigHandler.Get(DEFAULT_DATETIME); }
                set { _ConfigHandler.Set(value, @default: false); }
            }

            public static ConfigValue<bool> SuspendBitLockerBeforeReboot
            {
                get { return _ConfigHandler.Get(false); }
                set { _ConfigHandler.Set(value.UpdateDefaultStatus(false), @default: false); }
            }

            public static ConfigValue<bool> IsAudioInstallationRunning
            {
                get { return _ConfigHandler.Get(false); }
                set { _ConfigHandler.Set(value.UpdateDefaultStatus(false), @default: false); }
            }

            public static ConfigValue<int> SessionChangeVersion
            {
                get { return _ConfigHandler.Get(0); }
                set { _ConfigHandler.Set(value.UpdateDefaultStatus(0), @default: false); }
            }
            #endregion
        }
        /// <summary>
        /// Applicability cache timing, where writes are checked against a fixed range.
        /// </summary>
        public static class Applicability
        {
            private static readonly ConfigHandler _ConfigHandler = ConfigManager.GetHandler(typeof(Applicability), null);

            /// <summary>
            /// 30 minutes; it is used both as the default and as the replacement for out-of-range
            /// writes.
            /// </summary>
            public static readonly TimeSpan DEFAULT_CACHE_TIMEOUT = TimeSpan.FromMinutes(30);
            public static readonly TimeSpan MIN_CACHE_TIMEOUT = TimeSpan.FromMinutes(5);
            public static readonly TimeSpan MAX_CACHE_TIMEOUT = TimeSpan.FromHours(3);

            public static ConfigValue<TimeSpan> CacheTimeoutPeriod
            {
                get { return _ConfigHandler.Get(DEFAULT_CACHE_TIMEOUT); }
                // Values below 5 minutes or above 3 hours are replaced by 30 minutes rather than
                // clamped: 2 minutes or 4 hours both store 30 minutes, while exactly 5 minutes or
                // 3 hours is kept. Only writes are checked; the getter returns whatever is stored.
                set { _ConfigHandler.Set(value < MIN_CACHE_TIMEOUT || value > MAX_CACHE_TIMEOUT ? (ConfigValue<TimeSpan>)DEFAULT_CACHE_TIMEOUT : value, @default: false); }
            }
        }
        public static class Eventing
        {
            private static readonly ConfigHandler _ConfigHandler = ConfigManager.GetHandler(typeof(Eventing), null);

            public static ConfigValue<string> ClientApps
            {
                get { return _ConfigHandler.Get(string.Empty); }
                set { _ConfigHandler.Set(value, @default: false); }
            }
            public static ConfigValue<string> BiosUpdatedInfo
            {
                get { return _ConfigHandler.Get(string.Empty); }
                set { _ConfigHandler.Set(value.UpdateDefaultStatus(string.Empty), @default: false); }
            }

            public static ConfigValue<int> RingId
            {
                // -1 is the default when no ring has been stored.
                get { return _ConfigHandler.Get(-1); }
                set { _ConfigHandler.Set(value, @default: false); }
            }

            public static ConfigValue<string> SelfUpdateInfo
            {
                get { return _ConfigHandler.Get(string.Empty); }
                set { _ConfigHandler.Set(value.UpdateDefaultStatus(string.Empty), @default: false); }
            }
        }
        /// <summary>
        /// Holds a single setting under a handler keyed by this nested Settings type; this is also
        /// the type the assembly version lookup above refers to.
        /// </summary>
        public static class Settings
        {
            private static readonly ConfigHandler _ConfigHandler = ConfigManager.GetHandler(typeof(Settings), null);

            #region Settings
            public static ConfigValue<int> InstallDelayInDays
            {
                // -1 is the default delay in days.
                get { return _ConfigHandler.Get(-1); }
                set { _ConfigHandler.Set(value, @default: false); }
            }
            #endregion
        }
        public static class UpdateRegistration
        {
            private static readonly ConfigHandler _ConfigHandler = ConfigManager.GetHandler(typeof(UpdateRegistration), null);
        }
    }
}
