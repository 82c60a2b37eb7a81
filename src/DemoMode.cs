namespace Torritix.Obviria.ServiceShell.Configuration
{
    using System.IO;
    using Logger;

    /// <summary>
    /// Decides whether demo mode is on from one inventory file path. Every access checks the file
    /// system again, so the answer can change while the process runs.
    /// </summary>
    public class DemoMode
    {
        /// <summary>
        /// Indicates whether or not Demo Mode is enabled
        /// </summary>
        /// <remarks>
        /// Demo Mode is enabled if an inventory file is specified in the registry and the inventory file has
        /// passed the verification checks.
        /// </remarks>
        public bool IsEnabled
        {
            get
            {
                // Each read runs the full check again, including file I/O and error logging.
                return IsInventoryFileSetAndValid();
            }
        }

        /// <summary>
        /// Gets the DDNA inventory file specified in the registry or string.Empty if there is no
        /// inventory file specified in the registry.
        /// </summary>
        /// <remarks>
        /// The registry value will not be used if it does not have a valid extension (.xml) or does not exist.
        /// In that case, string.Empty will be returned.
        /// </remarks>
        public string InventoryFile
        {
            get
            {
                // An invalid path is never handed out; callers get an empty string instead.
                return IsInventoryFileSetAndValid() ? _InventoryFile : string.Empty;
            }
        }

        /// <summary>
        /// Constructor for DemoMode. Passed-in arguments come from the registry.
        /// </summary>
        /// <param name="inventoryFile">inventory file location</param>
        /// <remarks>
        /// Passed-in arguments come from the registry.
        /// If they are not specified in the registry, you will get the passed-in default values specified
        /// in the constants file.
        /// </remarks>
        public DemoMode(string inventoryFile)
        {
            // The path is stored as given; no check happens until a property is read.
            _InventoryFile = inventoryFile;
        }

        /// <summary>
        /// Determine if an inventory file is specified in the registry and if that inventory file has
        /// passed the verification checks.
        /// </summary>
        /// <returns>True indicates an inventory file was specified in the registry and it had passed the
        /// verification checks.</returns>
        /// <remarks>
        /// Demo Mode will be disabled if the inventory file specified in the registry is null or empty,
        /// does not exist, does not have a valid file extension (.xml) or does not pass the file size check.
        /// </remarks>
        private bool IsInventoryFileSetAndValid()
        {
            // Check that the inventory file specified in the registry is not null or empty
            if (string.IsNullOrWhiteSpace(_InventoryFile))
            {
                // A blank value means demo mode is simply not configured, so nothing is logged.
                return false;
            }

            // Verify that the file extension of the inventory file specified in the registry is a valid file extension (.xml)
            if (!_InventoryFile.ToLower().EndsWith(".xml"))
            {
                // The extension test is case-insensitive through ToLower, so "A.XML" passes. It
                // runs on the raw string, so trailing spaces make it fail.
                _Logger.Error("Demo Mode is OFF because the inventory file " +
                    "specified in the registry failed the file extension check. The file extension must be '.xml'. " +
                    "Specified inventory file is '" + _InventoryFile + "'.");

                return false;
            }

            // Verify that the file exists
            if (!File.Exists(_InventoryFile))
            {
                _Logger.Error("Demo Mode is OFF because the inventory file " +
                    "specified in the registry does not exist. Specified inventory file is '" + _InventoryFile + "'.");

                return false;
            }

            // Verify that the size of the inventory file does not exceed the max allowable size
            long fileSize = new FileInfo(_InventoryFile).Length;
            // Limit is 500000 bytes in decimal. For example, a 500000-byte file passes and a
            // 500001-byte file is rejected.
            if (fileSize > 500000L)
            {
                _Logger.Error(string.Format("Demo Mode is OFF because the size ({0} bytes) of the ", fileSize) +
                    "inventory file specified in the registry is greater than the " +
                    string.Format("max size we allow, which is {0} bytes. ", 500000) +
                    "Specified inventory file is '" + _InventoryFile + "'.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Logger instance
        /// </summary>
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(DemoMode));

        /// <summary>
        /// The location of the demo DDNA inventory file
        /// </summary>
        private readonly string _InventoryFile;
    }
}
