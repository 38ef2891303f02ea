using System;
using System.IO;
using CuttingEdge.Conditions;
using SimsServiceHost.Enums;
using Version = SimsServiceHost.Common.Version;

namespace SimsServiceHost.Packages.Unpackers
{
    internal partial class ToolPackageUnpacker
    {
        /// <summary>
        /// Uses the same order as the service unpacker: validate all entry paths, then remove the
        /// old tool folder, recreate it and extract.
        /// </summary>
        public void Unpack(string fullyQualifiedName, Version version, string packagePath)
        {
            Condition.Requires(fullyQualifiedName, "fullyQualifiedName").IsNotNullOrWhiteSpace();
            Condition.Requires(packagePath, "packagePath").IsNotNullOrWhiteSpace();

            using (var packageFile = _zipFileService.Read(packagePath))
            {
                var toolFolder = _fileSystemProvider.ToolFolder(fullyQualifiedName);
                // The trailing separator keeps sibling folders that share a name prefix from
                // passing the check.
                var root = Path.GetFullPath(toolFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                foreach (var entry in packageFile.Entries)
                {
                    if (!Path.GetFullPath(Path.Combine(root, entry.FileName)).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException(string.Format("Package entry {0} would be extracted outside {1}.", entry.FileName, toolFolder));
                    }
                }

                if (Directory.Exists(toolFolder))
                {
                    Directory.Delete(toolFolder, true);
                }

                _fileSystemProvider.CreateToolsFolderIfNotExists(fullyQualifiedName);
                packageFile.ExtractAll(toolFolder);
            }
        }

        /// <summary>
        /// Tool packages carry no prerequisites, so this always reports success.
        /// </summary>
        public PrerequisitesInstallationStatus InstallPrerequisites(string versionQualifiedName, string packagePath)
        {
            return PrerequisitesInstallationStatus.Success;
        }
    }
}
