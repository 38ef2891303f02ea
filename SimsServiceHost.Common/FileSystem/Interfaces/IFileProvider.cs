/*
 * Plain file operations behind an interface. WriteAccessCheck returns nothing, so no result comes
 * back from it.
 */
namespace SimsServiceHost.Common.FileSystem.Interfaces
{
    public interface IFileProvider
    {
        byte[] ReadAllBytes(string cachedFilePath);
        void WriteAllBytes(string cachedFilePath, byte[] packagesJsonFileBytes);
        bool FileExists(string filePath);
        void WriteAccessCheck(string filePath);
    }
}
