namespace Torritix.Obviria.FrameworkCore.Utility
{
    using System;
    using System.IO;

    public static class FilePathUtility
    {
        /// <summary>
        /// The service's folder under the common application data folder.
        /// </summary>
        public static string UpdateServiceFullPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix", "UpdateService"); }
        }
    }
}
