/*
 * Gives the folder and file paths the host uses for settings, working data, tools, services,
 * packages, logs and cached files, with create and delete helpers for each.
 */
namespace SimsServiceHost.Common.FileSystem.Interfaces
{
    public interface IFileSystemProvider
    {
        void CreateIfNotExists();

        string SettingsFolder { get; }
        /// <summary>
        /// DatabaseUpdateProvider reads this once in its constructor, then loads and saves the
        /// settings XML at that path.
        /// </summary>
        string SettingsFilePath { get; }
        void CreateSettingsFolderIfNotExists();

        string WorkingFolder { get; }
        void CreateWorkingFolderIfNotExists();
        void DeletePackageSubFoldersIfEmpty();

        string ToolsRootFolder { get; }
        /// <summary>
        /// These take a fully qualified name and return or create the folder for that one item.
        /// </summary>
        string ToolFolder(string fullyQualifiedName);
        void CreateToolsFolderIfNotExists(string fullyQualifiedName);

        string ServicesRootFolder { get; }
        string ServiceFolder(string fullyQualifiedName);
        void CreateServicesFolderIfNotExists(string fullyQualifiedName);
        void DeleteServicesFolderIfExists(string fullyQualifiedName);
        void IfServicesFolderExistsDeleteAndRecreateElseCreate(string fullyQualifiedName);

        string PackageRootFolder { get; }
        void CreatePackageRootFolderIfNotExists();
        void DeletePackageRootFolderIfExists();
        void IfPackagesRootFolderExistsDeleteAndRecreateElseCreate();
        string PackageFolder(string fullyQualifiedName);
        void CreatePackageFolderIfNotExists(string fullyQualifiedName);

        string LogFolder { get; }
        void CreateLogFolderIfNotExists();
        string LogFile();
        string LogFile(string fullyQualifiedName);

        string CachedFolder { get; }
        void CreateCachedFolderIfNotExists();
   }
}
