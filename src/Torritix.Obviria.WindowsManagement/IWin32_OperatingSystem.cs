/*
 * Declares how callers get the operating-system record from the management wrapper.
 */
namespace Torritix.Obviria.WindowsManagement
{
    public interface IWin32_OperatingSystem
    {
        FrameworkCore.WMI.Win32_OperatingSystem Get();
    }
}
