namespace Torritix.Obviria.UserSettings.Configuration
{
    /// <summary>
    /// The client product the program runs as.
    /// </summary>
    public enum BrandType
    {
        Unknown,
        Client,
        E,
        DU,
        DCU
    }
}
