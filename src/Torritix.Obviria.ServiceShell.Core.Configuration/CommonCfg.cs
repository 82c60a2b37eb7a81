namespace Torritix.Obviria.ServiceShell.Core.Configuration
{
    /// <summary>
    /// The settings shared by the service and its clients, configured by ConfigureConfiguration.Default().
    /// </summary>
    public static class CommonCfg
    {
    }
}
