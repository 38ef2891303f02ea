/*
 * Wraps System.IO.File calls behind an explicitly implemented interface, so these members are
 * reachable only through IFileProvider.
 */
using System.IO;
using SimsServiceHost.Common.FileSystem.Interfaces;

namespace SimsServiceHost.Common.FileSystem
{
    public class FileProvider : IFileProvider
    {
        byte[] IFileProvider.ReadAllBytes(string cachedFilePath)
        {
            return File.ReadAllBytes(cachedFilePath);
        }

        void IFileProvider.WriteAllBytes(string cachedFilePath, byte[] packagesJsonFileBytes)
        {
            File.WriteAllBytes(cachedFilePath, packagesJsonFileBytes);
        }

        bool IFileProvider.FileExists(string filePath)
        {
            return File.Exists(filePath);
        }

        void IFileProvider.WriteAccessCheck(string filePath)
        {
            // Opening for read-write and closing at once throws if the file is missing, locked or
            // read-only; nothing is written to it.
            using (File.Open(filePath, FileMode.Open, FileAccess.ReadWrite)) { }
        }
    }
}
