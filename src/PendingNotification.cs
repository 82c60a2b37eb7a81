namespace Torritix.Obviria.ServiceShell.Configuration
{
    using System;
    using System.Runtime.Serialization;
    using FrameworkCore;
    using Update;

    /// <summary>
    /// PendingNotification class. 
    /// Represents a notification that should be generated upon the next launch of the program.
    /// </summary>
    [DataContract(Name = "PendingNotification")]
    [Serializable]
    public class PendingNotification
    {
        /// <summary>
        /// ApplicationInfo data slot value.
        /// </summary>
        [DataMember(Name = "ApplicationInfo")]
        public ApplicationInfo ApplicationInfo { get; protected set; }

        /// <summary>
        /// NotificationType data slot value.
        /// </summary>
        [DataMember(Name = "NotificationType")]
        public NotificationType NotificationType { get; protected set; }

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="applicationInfo">Application information.</param>
        /// <param name="notificationType">Notification type.</param>
        public PendingNotification(ApplicationInfo applicationInfo, NotificationType notificationType = NotificationType.Critical)
        {
            // applicationInfo is stored as given, and null is not rejected here.
            ApplicationInfo = applicationInfo;
            NotificationType = notificationType;
        }
        #endregion

        /// <summary>
        /// Overridden Get Hash Code
        /// </summary>
        /// <returns>A 32-bit signed integer hash code.</returns>
        public override int GetHashCode()
        {
            // The hash uses the same two fields that Equals compares, so equal notifications hash
            // alike in sets and dictionaries.
            return ObjectEx.CombineHashCode(ApplicationInfo,
                NotificationType);
        }

        /// <summary>
        /// Checks equality of objects.
        /// </summary>
        /// <param name="obj">Object compared.</param>
        /// <returns>True if equal.</returns>
        public override bool Equals(object obj)
        {
            // Shortcut for the same instance.
            if(ReferenceEquals(this, obj)) return true;

            // The as-cast makes null and other types unequal. A subclass instance can equal a base
            // instance when both fields match.
            PendingNotification other = obj as PendingNotification;
			// Object.Equals handles a null ApplicationInfo on either side and uses
			// ApplicationInfo's own equality.
			return other != null   &&
                Object.Equals(other.ApplicationInfo, this.ApplicationInfo) &&
				other.NotificationType == this.NotificationType;
        }
    }
}
