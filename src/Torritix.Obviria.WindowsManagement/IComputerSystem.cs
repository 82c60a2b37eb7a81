namespace Torritix.Obviria.WindowsManagement
{
    public interface IComputerSystem
    {
        /// <summary>
        /// The mapped manufacturer name; a failure comes back as text containing "Exception:".
        /// </summary>
        string GetManufacturer();
    }
}
