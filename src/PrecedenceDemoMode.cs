namespace Torritix.Obviria.ServiceShell.Configuration
{
    using System.IO;
    using Obviria.Logger;

    /// <summary>
    /// Responsible for validating that Precedence Demo Mode is enabled, and therefore,
    /// the remote precedence lists should not be enumerated.
    /// </summary>
    public class PrecedenceDemoMode
    {
        /// <summary>
        /// The max allowed file size, in bytes, of a precedence catalog file
        /// </summary>
        public const int MaxFileSizeInBytes = 5 * 1024 * 1024;

        /// <summary>
        /// Logger
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(PrecedenceDemoMode));

        /// <summary>
        /// The specified location of the precedence catalog file
        /// </summary>
        private readonly string _precedenceCatalogFile;

        /// <summary>
        /// Constructs an instance of PrecedenceDemoMode
        /// </summary>
        /// <param name="precedenceCatalogFile">The location of the precedence catalog file</param>
        /// <remarks>
        /// The passed-in arguments are obtained from the registry.
        /// If they are not specified in the registry, you will get the passed-in default values specified
        /// in the constants file.
        /// </remarks>
        public PrecedenceDemoMode(string precedenceCatalogFile)
        {
            // The raw registry value is kept untrimmed; trimming and full-path resolution happen
            // at every check.
            _precedenceCatalogFile = precedenceCatalogFile;
        }

        /// <summary>
        /// Indicates whether or not Precedence Demo Mode is enabled
        /// </summary>
        public bool IsEnabled
        {
            // No result is cached; each read checks the file again and writes debug logs.
            get { return IsCatalogFileSetAndValid(); }
        }

        /// <summary>
        /// Gets the precedence catalog file specified in the registry or string.Empty if there is no
        /// precedence catalog file specified in the registry.
        /// </summary>
        /// <remarks>
        /// The registry value will not be used if it does not have a valid extension (.xml) or does not exist.
        /// In that case, string.Empty will be returned.
        /// </remarks>
        public string PrecedenceCatalogFile
        {
            get
            {
                // Callers get the trimmed, resolved full path that passed the checks.
                return IsCatalogFileSetAndValid()
                    ? Path.GetFullPath(_precedenceCatalogFile.Trim())
                    : string.Empty;
            }
        }

        /// <summary>
        /// Determine if a precedence catalog file is specified in the registry and if that precedence catalog file has
        /// passed the verification checks.
        /// </summary>
        /// <returns>True indicates a precedence catalog file was specified in the registry and it had passed the
        /// verification checks.</returns>
        /// <remarks>
        /// Precedence Demo Mode will be disabled if the precedence catalog file specified in the registry is null or empty,
        /// does not exist, does not have a valid file extension (.xml) or does not pass the file size check.
        /// </remarks>
        private bool IsCatalogFileSetAndValid()
        {
            // Unlike DemoMode, this blank case is logged, at debug level.
            if (string.IsNullOrWhiteSpace(_precedenceCatalogFile))
            {
                Logger.Debug("Precedence Demo Mode is OFF because the precedence catalog file " +
                             "specified in the registry is null or empty.");
                return false;
            }

            // Set to the resolved full path; every check after this uses the resolved path.
            string precedenceCatalogFile = null;

            // Regard any file that is specified in the registry as a Precedence Catalog File

            string prefix = "Precedence Demo Mode is OFF because the precedence catalog file " +
                            "specified in the registry threw an exception when getting the full path. " +
                            "Specified precedence catalog file is '" + _precedenceCatalogFile + "'.";

            try
            {
                // Trimming first makes surrounding spaces harmless. GetFullPath throws on invalid
                // characters or bad path formats, and that counts as disabled rather than an
                // error.
                precedenceCatalogFile = Path.GetFullPath(_precedenceCatalogFile.Trim());
            }
            catch (System.Exception e)
            {
                Logger.Debug(prefix, e);
                return false;
            }

            // Verify that the file extension of the precedence catalog file specified in the registry is a valid file extension (.xml)

            prefix = "Precedence Demo Mode is OFF because the precedence catalog file " +
                     "specified in the registry failed the file extension check. The file " +
                     "extension must be '.xml'. Specified precedence catalog file is '" +
                     precedenceCatalogFile + "'.";

            // Get Path.GetExtension without throwing
            try
            {
                // The comparison ignores case, so ".XML" is accepted. A path with no extension
                // gives an empty string, which fails the check.
                if (!Path.GetExtension(precedenceCatalogFile).Equals(".xml", System.StringComparison.InvariantCultureIgnoreCase))
                {
                    Logger.Debug(prefix);
                    return false;
                }
            }
            catch
            {
                Logger.Debug(prefix);
                return false;
            }

            // Verify that the precedence catalog file exists

            if (!File.Exists(precedenceCatalogFile))
            {
                // This message shows the raw registry value, while the other messages show the
                // resolved path.
                Logger.Debug("Precedence Demo Mode is OFF because the precedence " +
                             "catalog file specified in the registry does not " +
                             "exist. Specified precedence catalog file is '" +
                             _precedenceCatalogFile + "'.");

                return false;
            }

            // Verify that the size of the precedence catalog file does not exceed the max allowable size

            prefix = "Precedence Demo Mode is OFF because the size of the precedence catalog " +
                     "file specified in the registry is greater than the " +
                     string.Format("maximum allowed ({0} bytes). ", MaxFileSizeInBytes) +
                     "Specified precedence catalog file is '" + precedenceCatalogFile + "'.";

            // The file can vanish or become unreadable after the existence check, so a failure
            // here also disables the mode.
            try
            {
                long fileSize = new FileInfo(precedenceCatalogFile).Length;
                // Limit is 5 * 1024 * 1024 = 5242880 bytes; a file of exactly that size is still
                // accepted.
                if (fileSize > MaxFileSizeInBytes)
                {
                    Logger.Debug(prefix);
                    return false;
                }
            }

            catch
            {
                Logger.Debug(prefix);
                return false;
            }      

            // Reached only when every check has passed.
            Logger.Debug("Precedence Demo Mode is ON. Specified precedence " +
                         "catalog file is '" + _precedenceCatalogFile + "'.");
            return true;
        }
    }
}
