/*
 * Installs a service package by extracting its zip into the folder the file system provider
 * assigns to the service's fully qualified name. Prerequisite work, the package's database
 * patches, goes to the injected patch installer. Unpack wraps the extraction so that any failure
 * is logged with the service name and rethrown unchanged.
 */
using System;
using System.IO;
using CuttingEdge.Conditions;
using Ionic.Zip;
using SimsServiceHost.Common;
using SimsServiceHost.Common.FileSystem.Interfaces;
using SimsServiceHost.Enums;
using SimsServiceHost.InternalServices;
using SimsServiceHost.Packages.Unpackers.Interfaces;
using SimsServiceHost.Patches;
using ILogger = SimsService.Shared.SDK.ILogger;
using Version = SimsServiceHost.Common.Version;

namespace SimsServiceHost.Packages.Unpackers
{
    internal class ServicePackageUnpacker : IPackageUnpacker
    {
        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly IZipFileService _zipFileService;
        private readonly ILogger _logger;
        private readonly IPatchInstaller _patchInstaller;

        public ServicePackageUnpacker(IFileSystemProvider fileSystemProvider
            , IZipFileService zipFileService
            , ILogger logger, IPatchInstaller patchInstaller)
        {
            Condition.Requires(fileSystemProvider, "localDataPathProvider")
                     .IsNotNull();

            Condition.Requires(fileSystemProvider, "zipFileService")
                     .IsNotNull();

            _fileSystemProvider = fileSystemProvider;
            _zipFileService = zipFileService;
            _logger = logger;
            _patchInstaller = patchInstaller;
        }

        public void Unpack(string fullyQualifiedName, Version version, string packagePath)
        {
            Condition.Requires(fullyQualifiedName, "fullyQualifiedName").IsNotNullOrWhiteSpace();
            Condition.Requires(packagePath, "packagePath").IsNotNullOrWhiteSpace();

            try
            {
                // The folder is derived from the fully qualified name alone, so every version of a
                // service targets the same folder.
                ExtractZipFileToServiceFolder(packagePath, fullyQualifiedName);
                _logger.Debug(string.Format("Unpacked zip for subservice :{0}.", fullyQualifiedName));
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Error while loading and starting {0} as part of the installation.", fullyQualifiedName), ex);
                throw;
            }
        }

        public PrerequisitesInstallationStatus InstallPrerequisites(string versionQualifiedName, string packagePath)
        {
            // Only the package path is passed on; the patch installer reads the manifest and patch
            // files from the zip itself.
            return _patchInstaller.InstallPrerequisites(packagePath);
        }

        private void ExtractZipFileToServiceFolder(string packagePath, string fullyQualifiedName)
        {
            using (var packageFile = _zipFileService.Read(packagePath))
            {
                var serviceFolder = _fileSystemProvider.ServiceFolder(fullyQualifiedName);
                // Entries are checked before the folder is touched, so a package with an entry
                // resolving outside the service folder (for example ..\x.dll) is rejected while
                // the existing installation is still in place.
                EnsureEntriesWithinFolder(packageFile, serviceFolder);
                _fileSystemProvider.IfServicesFolderExistsDeleteAndRecreateElseCreate(fullyQualifiedName);
                packageFile.ExtractAll(serviceFolder);
            }
        }

        private static void EnsureEntriesWithinFolder(ZipFile zip, string folder)
        {
            // Appending one separator after trimming makes the prefix test match whole folder
            // names only: root C:\S\A\ accepts C:\S\A\b.dll but not C:\S\AB\c.dll, which a bare
            // C:\S\A prefix would accept.
            var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var entry in zip.Entries)
            {
                var target = Path.GetFullPath(Path.Combine(root, entry.FileName));
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(string.Format("Package entry {0} would be extracted outside {1}.", entry.FileName, folder));
                }
            }
        }
    }
}
