namespace Torritix.Obviria.WindowsManagement.Principal
{
    using System.Linq;

    /// <summary>
    /// The WindowsManagement.Principal module's operating system, over the WMI Win32_OperatingSystem class.
    /// </summary>
    public class Win32_OperatingSystem : IWin32_OperatingSystem
    {
        public FrameworkCore.WMI.Win32_OperatingSystem Get()
        {
            return FrameworkCore.WMI.Win32_OperatingSystem.GetInstances().Single();
        }
    }
}
