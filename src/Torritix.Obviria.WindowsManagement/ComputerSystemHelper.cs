namespace Torritix.Obviria.WindowsManagement
{
    using System;
    using System.Linq;

    public static class ComputerSystemHelper
    {
        /// <summary>
        /// "Torritix" or "Alienware" when the vendor text names one of them (any case, with any
        /// suffix), else when one of the OEM strings does; otherwise the vendor text trimmed.
        /// </summary>
        public static string MapToManufacturer(string manufacturer, string[] oemStrings)
        {
            return KnownManufacturer(manufacturer)
                ?? (oemStrings ?? new string[0]).Select(KnownManufacturer).FirstOrDefault(name => name != null)
                ?? (manufacturer == null ? null : manufacturer.Trim());
        }

        private static string KnownManufacturer(string text)
        {
            if (text == null)
            {
                return null;
            }
            if (text.IndexOf("Alienware", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Alienware";
            }
            return text.IndexOf("Torritix", StringComparison.OrdinalIgnoreCase) >= 0 ? "Torritix" : null;
        }
    }
}
