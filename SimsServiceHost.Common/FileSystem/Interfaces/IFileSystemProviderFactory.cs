/*
 * Creates the file system provider used for local data paths.
 */
namespace SimsServiceHost.Common.FileSystem.Interfaces
{
    public interface IFileSystemProviderFactory
    {
        IFileSystemProvider GetLocalDataPathProvider();
    }
}
