namespace Torritix.Obviria.UserSettings.Configuration
{
    /// <summary>
    /// What the program using the library runs as; the program sets it at its start.
    /// </summary>
    public static class ClientInfo
    {
        public static BrandType Brand { get; set; }
    }

    /// <summary>
    /// How the program runs; the program sets it at its start.
    /// </summary>
    public static class MVVOperatingMode
    {
        /// <summary>
        /// Null when the program shows no GUI.
        /// </summary>
        public static bool? ShowGUI { get; set; }
    }
}
