namespace Torritix.Obviria.WindowsManagement.Principal
{
    using System;
    using System.Linq;

    /// <summary>
    /// The WindowsManagement.Principal module's computer system, over the WMI ComputerSystem class.
    /// </summary>
    public class ComputerSystem : IComputerSystem
    {
        public string GetManufacturer()
        {
            try
            {
                FrameworkCore.WMI.ComputerSystem computerSystem = FrameworkCore.WMI.ComputerSystem.GetInstances().Single();
                return ComputerSystemHelper.MapToManufacturer(computerSystem.Manufacturer, computerSystem.OEMStringArray);
            }
            catch (Exception e)
            {
                // The exception's text ("System.…Exception: message …") goes back to the caller.
                return e.ToString();
            }
        }
    }
}
