using System;
using Torritix.Obviria.FrameworkCore;
using Torritix.Obviria.UserSettings.Configuration;

namespace Torritix.Obviria.ServiceShell.Configuration
{
     /// <summary>
     /// Contains the AutoUpdate state
     /// </summary>
    [Flags]
    public enum AutoUpdateState
    {
        /// <summary>
        /// Indicates if the AutoUpdate is waiting for a scan.
        /// </summary>
        WaitForScan = 0x1,
        /// <summary>
        /// Indicates that the a scan is currently in progress
        /// </summary>
        Scan = 0x2,
        /// <summary>
        /// A notification is currently in progress informing User of pending "Remind me later" 
        /// </summary>
        RemindMeLater = 0x4,
        /// <summary>
        /// One or more notification is currently in progress informing User that they have reached the max defer.
        /// </summary>
        RemindMeLaterMax = 0x8
    }

    /// <summary>
    /// Contains a list of the remind me later intervals that are supported in UI.
    /// </summary>
    public enum RemindMeLaterInterval
    {
        /// <summary>
        ///  Defer the action for 1 hour.
        /// </summary>
        OneHour = 1,
        /// <summary>
        /// Defer the action for 4 hours.
        /// </summary>        
        FourHours = 4,
        /// <summary>
        /// Defer the action for 16 hours.
        /// </summary>
        SixteenHours = 16,
        /// <summary>
        /// Defer the action for 3 days
        /// </summary>
        ThreeDays = 72        
    } 
    /// <summary>
    /// Contains a list of enums to specify scheduled events
    /// </summary>
    public enum ScheduledEvents
    {
        /// <summary>
        /// Use no ScheduledEvents
        /// </summary>
        None,
        /// <summary>
        /// Update is scheduled to run
        /// </summary>
        AutoUpdate,
        /// <summary>
        /// An auto update notification is scheduled to run
        /// </summary> 
        RemindMeLater,
        /// <summary>
        /// The period to wait upon completion of the post OOBE inventory
        /// </summary>
        FirstScanAfterOOBE,
        /// <summary>
        /// The period to wait before wakeup user app
        /// </summary>
        AppHeartBeat,
        /// <summary>
        /// The period to wait before applying pending updates
        /// </summary>
        ApplyPendingUpdate,
        /// <summary>
        /// an unattended reboot of the system is scheduled to run
        /// </summary>
        Reboot,
        /// <summary>
        /// A prescribed update is scheduled to run until exceeding the defer limit.
        /// </summary>
        PrescribedUpdateSystemRebootRemindMeLater,
        /// <summary>
        /// The remind me later is deferred.
        /// </summary>
        DeferAutoUpdate,
        /// <summary>
        /// BKC Compliance is scheduled to run.
        /// BKCCompliance
        /// </summary>
        BKCCompliance,
        /// <summary>
        /// Update available scanner is scheduled to run.
        /// </summary>
        NCUpdateList,
        /// <summary>
        /// Defers system restart.
        /// </summary>
        DeferSystemRestart,
        /// <summary>
        /// A generic notification of custom inteval.
        /// </summary>
        CustomNotification,
        /// <summary>
        /// Retry updates
        /// </summary>
        RetryUpdate
    }

    /// <summary>
    /// Contains a list of the remind me later intervals that are supported in UI.
    /// </summary>
    public enum PrescribedRemindMeLaterInterval
    {
        /// <summary>
        /// Members are minute values, not hours; the names carry the number so casting to int gives
        /// the minutes directly.
        /// </summary>
        Minutes00 = 0,

        /// <summary>
        /// Fifty-five minutes sits just under a full hour, so a reminder scheduled with it fires
        /// before any hourly boundary.
        /// </summary>
        Minutes55 = 55,

        /// <summary>
        /// Fifty-nine is the largest value here and still stays below sixty minutes.
        /// </summary>
        Minutes59 = 59,
    }
}
