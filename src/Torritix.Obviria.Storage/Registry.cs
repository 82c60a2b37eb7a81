namespace Torritix.Obviria.Storage
{
    public static class Registry
    {
        /// <summary>
        /// The value at a full path such as "HKEY_LOCAL_MACHINE\SYSTEM\Setup\OOBEInProgress", or the
        /// default when the key or the value is missing.
        /// </summary>
        public static object GetValue(string valuePath, object defaultValue)
        {
            int separator = valuePath.LastIndexOf('\\');
            return Microsoft.Win32.Registry.GetValue(valuePath.Substring(0, separator), valuePath.Substring(separator + 1), defaultValue) ?? defaultValue;
        }
    }
}
