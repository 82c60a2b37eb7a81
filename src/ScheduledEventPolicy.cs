namespace Torritix.Obviria.ServiceShell.Configuration
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Owns the policy for which application event IDs are blocked when user activity is
    /// detected or deferred during the OOBE quiet period.
    /// </summary>
    public static class ScheduledEventPolicy
    {
        /// <summary>
        /// Event IDs that must NOT be executed while the user is interacting with the product.
        /// </summary>
        private static readonly HashSet<int> _BlockedEventIds = new HashSet<int>
        {
            (int)ScheduledEvents.AutoUpdate,
            (int)ScheduledEvents.RemindMeLater,
            (int)ScheduledEvents.DeferAutoUpdate,
        };

        /// <summary>
        /// Application event IDs that should be deferred during the OOBE quiet period.
        /// </summary>
        private static readonly HashSet<int> _OobeDeferredEventIds = new HashSet<int>
        {
            (int)ScheduledEvents.FirstScanAfterOOBE,
            (int)ScheduledEvents.AutoUpdate,
        };

        /// <summary>
        /// Determines whether execution of the supplied application event ID must be deferred when
        /// the user is interacting with the product.
        /// </summary>
        /// <param name="eventId">Application event ID being evaluated.</param>
        /// <returns>True when the event must be deferred.</returns>
        public static bool IsBlockedByUserActivity(int eventId)
        {
            // Only AutoUpdate, RemindMeLater and DeferAutoUpdate are blocked; any other ID,
            // including unknown ones, runs regardless of user activity.
            return _BlockedEventIds.Contains(eventId);
        }

        /// <summary>
        /// Determines whether execution of the supplied application event ID must be deferred during
        /// the OOBE quiet period.
        /// </summary>
        /// <param name="eventId">Application event ID being evaluated.</param>
        /// <returns>True when the event must be deferred.</returns>
        public static bool IsDeferredDuringOobeQuietPeriod(int eventId)
        {
            // Only FirstScanAfterOOBE and AutoUpdate are deferred. AutoUpdate is in both sets, so
            // it waits for either condition. The two sets are checked independently.
            return _OobeDeferredEventIds.Contains(eventId);
        }
    }
}
