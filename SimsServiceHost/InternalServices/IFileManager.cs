/*
 * Minimal directory operations: an existence check and deletion, optionally recursive.
 */
namespace SimsServiceHost.InternalServices
{
    internal interface IFileManager
    {
        bool DirectoryExists(string name);

        void DeleteDirectory(string name, bool recursive);
    }
}
