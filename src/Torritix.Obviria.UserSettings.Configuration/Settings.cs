/*
 * Exposes user settings as static ConfigValue properties that all read through one handler made
 * for the General class, and each getter passes its default as a fixed value or as a factory.
 * ClientLogPathName is built from ClientFullPath, so changing where the client folder is stored
 * also moves the log file.
 */
namespace Torritix.Obviria.UserSettings.Configuration
{
    using System.IO;
    using Obviria.Configuration;
    using FrameworkCore.Utility;

    /// <summary>
    /// The user settings; the program that uses them configures the storage of Settings.
    /// </summary>
    public static class Settings
    {
        public static class General
        {
            private static readonly ConfigHandler _ConfigHandler = ConfigManager.GetHandler(typeof(General), null);

            public static ConfigValue<bool?> UserConsent
            {
                get { return _ConfigHandler.Get<bool?>(null); }
            }

            public static ConfigValue<bool> EnableCatalogXML
            {
                get { return _ConfigHandler.Get(false); }
            }

            public static ConfigValue<string> ClientFullPath
            {
                get { return _ConfigHandler.Get(() => Path.Combine(FilePathUtility.UpdateServiceFullPath, "Client")); }
            }

            public static ConfigValue<string> ClientLogPathName
            {
                // ClientFullPath converts to its string here, so a stored ClientFullPath of X
                // gives X combined with Client.log.
                get { return _ConfigHandler.Get(() => Path.Combine(ClientFullPath, "Client.log")); }
            }
        }
    }
}
