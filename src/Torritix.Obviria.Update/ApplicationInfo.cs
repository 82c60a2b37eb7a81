/*
 * Identifies a client application by name, version, telemetry consent and an optional notification
 * URI. It is serialised by its data contract, and it compares and hashes by all four values, so
 * equal instances act as the same key in hashed collections.
 */
namespace Torritix.Obviria.Update
{
    using System;
    using System.Runtime.Serialization;
    using FrameworkCore;

    /// <summary>
    /// The identity of a client application towards the update service. Two instances are equal
    /// when all their values are.
    /// </summary>
    [DataContract(Name = "ApplicationInfo")]
    [Serializable]
    public class ApplicationInfo
    {
        public ApplicationInfo(string name, string version, bool? telemetryConsent, Uri notificationUri = null)
        {
            Name = name;
            Version = version;
            TelemetryConsent = telemetryConsent;
            NotificationUri = notificationUri;
        }

        [DataMember(Name = "Name")]
        public string Name { get; private set; }

        [DataMember(Name = "Version")]
        public string Version { get; private set; }

        [DataMember(Name = "TelemetryConsent")]
        public bool? TelemetryConsent { get; private set; }

        [DataMember(Name = "NotificationUri")]
        public Uri NotificationUri { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as ApplicationInfo;
            // Telemetry consent compares as nullable, so null equals only null.
            return other != null &&
                other.Name == Name &&
                other.Version == Version &&
                other.TelemetryConsent == TelemetryConsent &&
                Equals(other.NotificationUri, NotificationUri);
        }

        public override int GetHashCode()
        {
            // The hash uses the same four values as Equals, so equal instances hash alike.
            return ObjectEx.CombineHashCode(Name, Version, TelemetryConsent, NotificationUri);
        }
    }
}
