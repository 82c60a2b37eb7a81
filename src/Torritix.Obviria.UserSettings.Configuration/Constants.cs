/*
 * Groups constants: version strings per client product, and an enum of manufacturers with Unknown
 * first, as 0.
 */
namespace Torritix.Obviria.UserSettings.Configuration
{
    public static class Constants
    {
        public static class Client
        {
            public const string DCUVersion = "1.0.0";
            public const string DUVersion = "1.0.0";
            public const string CyberelVersion = "1.0.0";
        }

        public enum Manufacturer
        {
            Unknown,
            Torritix,
            Cyberel,
            Alienware
        }
    }
}
