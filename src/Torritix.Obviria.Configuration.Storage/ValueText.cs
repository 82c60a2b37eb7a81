/*
 * Converts values to and from invariant-culture text, so stored text reads back the same on any
 * machine. ToText picks the format, and FromText must use the matching parse for each type.
 */
namespace Torritix.Obviria.Configuration.Storage
{
    using System;
    using System.Globalization;

    /// <summary>
    /// The text form of a stored value, exact for every value type the configuration uses: dates
    /// keep their kind and ticks, doubles round-trip.
    /// </summary>
    internal static class ValueText
    {
        public static string ToText(object value)
        {
            if (value is DateTime)
            {
                // The round-trip format keeps the ticks and the Utc, Local or Unspecified kind.
                return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            }
            if (value is TimeSpan)
            {
                // The constant format writes, for example, one day two hours three minutes four
                // seconds as 1.02:03:04.
                return ((TimeSpan)value).ToString("c", CultureInfo.InvariantCulture);
            }
            if (value is double)
            {
                return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object FromText(string text, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum)
            {
                // Enum.Parse accepts the member name that ToText wrote, case-sensitively.
                return Enum.Parse(type, text);
            }
            if (type == typeof(DateTime))
            {
                // RoundtripKind restores the kind written by the round-trip format instead of
                // converting to local time.
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            if (type == typeof(TimeSpan))
            {
                return TimeSpan.ParseExact(text, "c", CultureInfo.InvariantCulture);
            }
            // Other types go through Convert, for example "True" back to bool.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
