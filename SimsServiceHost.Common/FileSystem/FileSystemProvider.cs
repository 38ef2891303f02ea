/*
 * Works out the folder layout under one data store root, and creates or deletes those folders on
 * request. The layout covers settings, logs, scratch space, cached files and a packages root with
 * Tools and Services subfolders. The root comes from DataStoreLocation, or else from a fixed
 * folder under common application data. The packages root can be moved by the packageFolder
 * configuration key, which is read again on every access. Every path is rebuilt on each call
 * rather than cached, and every deletion goes through Folder.Delete, which waits for files locked
 * by other processes.
 */
using System.IO;
using System.Linq;
using SimsServiceHost.Common.Configuration.Interfaces;
using SimsServiceHost.Common.FileSystem.Interfaces;
using CuttingEdge.Conditions;

namespace SimsServiceHost.Common.FileSystem
{
    public class FileSystemProvider : IFileSystemProvider
    {
        private const string WorkingFolderName = "ScratchSpace";
        private const string PackagesFolderFromConfig = "packageFolder";
        private const string ToolsPackageFolder = "Tools";
        private const string ServicesPackageFolder = "Services";
        private const string PackagesFolder = "Packages";
        private const string SettingsFile = "Settings.xml";
        private const string LogsFolder = "Logs";
        private const string HostLogFile = "servicehost.log";
        private const string CachedFilesFolder = "Cached Files";
        private readonly IConfigurationSettings _configurationSettings;
        private readonly string _dataStoreFolder;  //this folder will contain all other folders - settings, logs, etc.

        public FileSystemProvider(IConfigurationSettings configurationSettings)
        {
            Condition.Requires(configurationSettings, "configurationSettings").IsNotNull();

            _configurationSettings = configurationSettings;

            // A null or empty DataStoreLocation falls back to SIMS\SIMS Services Manager under the
            // machine-wide application data folder; a whitespace-only value is kept as is.
            _dataStoreFolder = string.IsNullOrEmpty(_configurationSettings.DataStoreLocation)
                                   ? Path.Combine(
                                       System.Environment.GetFolderPath(
                                           System.Environment.SpecialFolder.CommonApplicationData),
                                       @"SIMS\SIMS Services Manager")
                                   : _configurationSettings.DataStoreLocation;
        }

        public void CreateIfNotExists()
        {
            if (!Directory.Exists(_dataStoreFolder)) Directory.CreateDirectory(_dataStoreFolder);
        }

        public void DeletePackageSubFoldersIfEmpty()
        {
            // Each top-level entry is treated as a folder, and only those with nothing inside are
            // removed; empty folders nested deeper are left alone.
            var folders = Directory.EnumerateFileSystemEntries(PackageRootFolder)
                .Where(folder => Directory.EnumerateFileSystemEntries(folder).Any() == false);

            foreach (var folder in folders)
                Folder.Delete(folder);
        }

        public string ToolsRootFolder
        {
            get { return Path.Combine(PackageRootFolder, ToolsPackageFolder); }
        }

        public string ToolFolder(string fullyQualifiedName)
        {
            // The name becomes one path segment, e.g. package root P and name A.B give
            // P\Tools\A.B.
            return Path.Combine(PackageRootFolder, ToolsPackageFolder, fullyQualifiedName);
        }

        public void CreateToolsFolderIfNotExists(string fullyQualifiedName)
        {
            if (!Directory.Exists(ToolFolder(fullyQualifiedName)))
                Directory.CreateDirectory(ToolFolder(fullyQualifiedName));
        }

        public string ServicesRootFolder
        {
            get { return Path.Combine(PackageRootFolder, ServicesPackageFolder); }
        }

        public string ServiceFolder(string fullyQualifiedName)
        {
            return Path.Combine(PackageRootFolder, ServicesPackageFolder, fullyQualifiedName);
        }

        public void CreateServicesFolderIfNotExists(string fullyQualifiedName)
        {
            if (!Directory.Exists(ServiceFolder(fullyQualifiedName)))
                Directory.CreateDirectory(ServiceFolder(fullyQualifiedName));
        }

        public void DeleteServicesFolderIfExists(string fullyQualifiedName)
        {
            if (Directory.Exists(ServiceFolder(fullyQualifiedName)))
                Folder.Delete(ServiceFolder(fullyQualifiedName));
        }

        public void IfServicesFolderExistsDeleteAndRecreateElseCreate(string fullyQualifiedName)
        {
            // Delete runs first so the recreated folder starts empty; if deletion throws, nothing
            // is recreated.
            DeleteServicesFolderIfExists(fullyQualifiedName);
            CreateServicesFolderIfNotExists(fullyQualifiedName);
        }

        public string WorkingFolder
        {
            get { return Path.Combine(_dataStoreFolder, WorkingFolderName); }
        }

        public void CreateWorkingFolderIfNotExists()
        {
            if (!Directory.Exists(WorkingFolder)) Directory.CreateDirectory(WorkingFolder);
        }

        public string PackageFolder(string fullyQualifiedName)
        {
            // This uses the same lookup as PackageRootFolder, but the package sits directly under
            // the root rather than under Tools or Services, e.g. A.B gives <data
            // store>\Packages\A.B.
            string packageFolder = _configurationSettings[PackagesFolderFromConfig];
            // Here a whitespace-only configured value also falls back, unlike DataStoreLocation,
            // which only checks for null or empty.
            if (string.IsNullOrWhiteSpace(packageFolder))
                packageFolder = Path.Combine(_dataStoreFolder, PackagesFolder);

            packageFolder = Path.Combine(packageFolder, fullyQualifiedName);
            return packageFolder;
        }

        public void CreatePackageFolderIfNotExists(string fullyQualifiedName)
        {
            if (!Directory.Exists(PackageFolder(fullyQualifiedName)))
                Directory.CreateDirectory(PackageFolder(fullyQualifiedName));
        }

        public string PackageRootFolder
        {
            get
            {
                // An empty key gives <data store>\Packages; a configured value is used as the
                // whole packages root, with no data store prefix.
                string packageFolders = _configurationSettings[PackagesFolderFromConfig];

                if (string.IsNullOrWhiteSpace(packageFolders))
                    packageFolders = Path.Combine(_dataStoreFolder, PackagesFolder);

                return packageFolders;
            }
        }
        public void CreatePackageRootFolderIfNotExists()
        {
            if (!Directory.Exists(PackageRootFolder))
                Directory.CreateDirectory(PackageRootFolder);
        }

        public void DeletePackageRootFolderIfExists()
        {
            if (Directory.Exists(PackageRootFolder))
                Folder.Delete(PackageRootFolder);
        }

        public void IfPackagesRootFolderExistsDeleteAndRecreateElseCreate()
        {
            // This removes the whole packages tree, including the Tools and Services folders and
            // every package in them, before recreating an empty root.
            DeletePackageRootFolderIfExists();
            CreatePackageRootFolderIfNotExists();
        }

        public string SettingsFolder
        {
            // Settings live directly in the data store root, so CreateSettingsFolderIfNotExists
            // only needs to create that root.
            get { return _dataStoreFolder; }
        }

        public string SettingsFilePath
        {
            get
            {
                return Path.Combine(SettingsFolder, SettingsFile);
            }
        }

        public void CreateSettingsFolderIfNotExists()
        {
            CreateIfNotExists();
        }

        public string LogFolder
        {
            get { return Path.Combine(_dataStoreFolder, LogsFolder); }
        }

        public void CreateLogFolderIfNotExists()
        {
            if (!Directory.Exists(LogFolder)) Directory.CreateDirectory(LogFolder);
        }

        public string LogFile()
        {
            return Path.Combine(LogFolder, HostLogFile);
        }

        public string LogFile(string fullyQualifiedName)
        {
            // Per-package log named after the package, e.g. A.B gives Logs\A.B.log beside
            // servicehost.log.
            return Path.Combine(LogFolder, string.Format("{0}.log", fullyQualifiedName));
        }

        public string CachedFolder
        {
            get { return Path.Combine(_dataStoreFolder, CachedFilesFolder); }
        }

        public void CreateCachedFolderIfNotExists()
        {
            if (!Directory.Exists(CachedFolder)) Directory.CreateDirectory(CachedFolder);
        }
    }
}
