namespace Torritix.Obviria.ServiceShell.Configuration
{
    using Obviria.Configuration;
    using Obviria.Configuration.Provider;
    using Obviria.Configuration.Storage;


    /// <summary>
    /// This class represents the configuration for service configuration manager
    /// We have our configuration separated in multi class basis, 
    /// </summary>
    public static class ConfigureConfiguration  
    {
        #region Methods
        
        /// <summary>
        /// Default Configurations for Torritix Update.
        /// </summary>
        public static void Default()
        {
            // Each configuration class gets its own XML file and its own registry key.
            // FirstReadLastWriteSelector is handed the file first and the registry second, and
            // that order decides which source it reads from first and which it writes to last.
            ConfigManager.Configure(typeof(ServiceCfg),
                        new FirstReadLastWriteSelector(
                                        new XmlFileStorage("Service.cfg"),
                                        new RegistryStorage("HKLM\\SOFTWARE\\TORRITIX\\UpdateService\\Service")));

            // The common settings use the same layering, kept separate from the service settings.
            ConfigManager.Configure(typeof(ServiceShell.Core.Configuration.CommonCfg),
                        new FirstReadLastWriteSelector(
                                        new XmlFileStorage("Common.cfg"),
                                        new RegistryStorage("HKLM\\SOFTWARE\\TORRITIX\\UpdateService\\Common")));
        }

        #endregion
    }
}
