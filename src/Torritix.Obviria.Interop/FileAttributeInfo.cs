namespace Torritix.Obviria.Interop
{
    using System.IO;

    public static class FileAttributeInfo
    {
        /// <summary>
        /// True when the file is a symbolic link.
        /// </summary>
        public static bool CheckSymLink(FileInfo fileInfo)
        {
            return fileInfo.Attributes.HasFlag(FileAttributes.ReparsePoint);
        }
    }
}
