namespace Torritix.Obviria.ServiceShell.Configuration
{
    using Core;
    using WindowsManagement;

    /// <summary>
    /// Provides the ability to query Windows OS information
    /// </summary>
    public static class OperatingSystemInfo
    {
        /// <summary>
        /// The name of the module used to construct a Win32 operating system management object
        /// </summary>
        private const string WindowsManagementPrincipalServiceModule = "WindowsManagement.Principal";

        /// <summary>
        /// General synchronization lock used to serialize access to the class/static/shared constructor
        /// </summary>
        private static readonly object _InvokerSync = new object();

        /// <summary>
        /// Invoker used to query the operating system
        /// </summary>
        private static readonly ResilientServiceInvoker<IWin32_OperatingSystem> _OperatingSystemInvoker =
            new ResilientServiceInvoker<IWin32_OperatingSystem>(WindowsManagementPrincipalServiceModule,
                _InvokerSync);

        /// <summary>
        /// Gets the Windows OS version string (e.g. 6.1.7601)
        /// </summary>
        public static string GetOSVersion()
        {
            // Each call runs a new OS query through the resilient invoker and returns the version
            // string as the system reports it.
            return _OperatingSystemInvoker.Invoke<string>(os => os.Get().Version);
        }
    }
}
