/*
 * Installs a host service package by replacing a version-named folder under the package root with
 * the zip's contents, then publishing a restart request that points at that folder. Unpack builds
 * the folder path. ExtractZipFileToServiceFolder clears and refills the folder once
 * EnsureEntriesWithinFolder has checked every entry path. The ServiceRestartRequired message
 * follows only a fully successful extraction, and prerequisite installation does nothing for this
 * package kind.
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
using SimsService.Events;
using SimsService.Messaging;
using ILogger = SimsService.Shared.SDK.ILogger;
using Version = SimsServiceHost.Common.Version;

namespace SimsServiceHost.Packages.Unpackers
{
    internal class HostServicePackageUnpacker : IPackageUnpacker
    {
        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly IZipFileService _zipFileService;
        private readonly ILogger _logger;
        private IHost _host;

        public HostServicePackageUnpacker(IFileSystemProvider fileSystemProvider
        , IZipFileService zipFileService
            , ILogger logger
        , IHost host)
        {
            _host = host;
            Condition.Requires(fileSystemProvider, "localDataPathProvider")
                     .IsNotNull();

            Condition.Requires(fileSystemProvider, "zipFileService")
                     .IsNotNull();

            _fileSystemProvider = fileSystemProvider;
            _zipFileService = zipFileService;
            _logger = logger;
        }

        public void Unpack(string fullyQualifiedName, Version version, string packagePath)
        {
            Condition.Requires(fullyQualifiedName, "fullyQualifiedName").IsNotNullOrWhiteSpace();

            Condition.Requires(packagePath, "packagePath").IsNotNullOrWhiteSpace();

            try
            {
                // The target is PackageRootFolder\HostService\SimsServiceHost\<version>, so each
                // version gets its own folder and reinstalling the same version reuses it.
                var hostFolder = Path.Combine(_fileSystemProvider.PackageRootFolder, "HostService\\SimsServiceHost\\", version.ToString());
                ExtractZipFileToServiceFolder(packagePath, hostFolder);
                _logger.Debug(string.Format("Unpacked zip for subservice :{0}.", fullyQualifiedName));
                // Sent only after extraction and logging succeed; any exception skips it and is
                // rethrown unchanged after being logged.
                EventAggregator.SendMessage(new ServiceRestartRequired() { Location = hostFolder });
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Error while loading and starting {0} as part of the installation.", fullyQualifiedName), ex);
                throw;
            }
        }

        public PrerequisitesInstallationStatus InstallPrerequisites(string versionQualifiedName, string packagePath)
        {
            _logger.Debug("Prerequisites not supported for Host Service installs.");
            // Always reports Success without opening the package, so host packages never run
            // database patches.
            return PrerequisitesInstallationStatus.Success;
        }

        private void ExtractZipFileToServiceFolder(string packagePath, string hostFolder)
        {
            // Deleting the whole tree first stops files from an earlier extraction of this version
            // from surviving; because it happens before the zip is opened, a read or entry-check
            // failure still leaves the folder removed.
            if (Directory.Exists(hostFolder))
                Directory.Delete(hostFolder, true);

            using (var packageFile = _zipFileService.Read(packagePath))
            {
                EnsureEntriesWithinFolder(packageFile, hostFolder);
                packageFile.ExtractAll(hostFolder, ExtractExistingFileAction.OverwriteSilently);
            }
        }

        private static void EnsureEntriesWithinFolder(ZipFile zip, string folder)
        {
            // The trailing separator makes the prefix test exact: with folder C:\Pkg\1.0 the root
            // is C:\Pkg\1.0\, so neither an entry ..\a.dll resolving to C:\Pkg\a.dll nor a sibling
            // path C:\Pkg\1.0x\a.dll passes StartsWith, and the whole package is rejected before
            // anything is written.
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
