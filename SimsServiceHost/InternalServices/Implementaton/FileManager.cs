/*
 * Thin wrapper passing directory existence checks and deletes straight to System.IO.Directory.
 */
using System.IO;

namespace SimsServiceHost.InternalServices.Implementaton
{
    internal class FileManager : IFileManager
    {
        public bool DirectoryExists(string name)
        {
            return Directory.Exists(name);
        }

        public void DeleteDirectory(string name, bool recursive)
        {
            Directory.Delete(name, recursive);
        }
    }
}
