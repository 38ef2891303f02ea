/*
 * Finds the packages installed on disk under the package root folder and reads each one's
 * manifest.subservice into an InstalledPackage. The root holds one folder per package type, and
 * each of those holds installation folders. An installation folder without a manifest is resolved
 * to its highest numbered version subfolder or, failing that, to a PreInstalled subfolder. Each
 * package found takes its minimum and maximum SIMS versions from the matching entry in the package
 * manager's server index. When the host's own package is not found, a folder beside the
 * application's base directory is tried. The installed list is handed to the package manager for
 * licensing checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SimsServiceHost.Common.FileSystem.Interfaces;
using SimsServiceHost.InternalServices;
using SimsServiceHost.Packages.Discovery.Interfaces;
using SimsServiceHost.Packages.Managment.Interfaces;
using SimsServiceHost.Packages.Models;
using SimsServiceHost.Loader.Models;
using SimsService.Shared.SDK;
using SimsServiceHost.Common.Services.Model;

using CuttingEdge.Conditions;

namespace SimsServiceHost.Packages.Discovery
{
    internal class PackageDiscovery : IPackageDiscovery
    {
        private readonly ILogger _logger;
        private readonly ISerializer _serializer;
        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly IPackageManager _packageManager;

        /// <summary>
        /// Each dependency is checked for null at construction, so a missing one fails here rather
        /// than on first use.
        /// </summary>
        public PackageDiscovery(ILogger logger, ISerializer serializer, IFileSystemProvider fileSystemProvider, IPackageManager packageManager)
        {
            Condition.Requires(serializer, "serializer").IsNotNull();
            Condition.Requires(logger, "logger").IsNotNull();
            Condition.Requires(fileSystemProvider, "localDataPathProvider").IsNotNull();
            Condition.Requires(packageManager, "packageManager").IsNotNull();

            _logger = logger;
            _serializer = serializer;
            _fileSystemProvider = fileSystemProvider;
            _packageManager = packageManager;
        }

        /// <summary>
        /// Passes the installed list straight to the package manager, so a missing package root
        /// reaches it as null rather than as an empty list.
        /// </summary>
        public IEnumerable<AvailablePackagesWithSchoolSimsVersionCheck> GetPackagesLicensedToAnySchool()
        {
            return _packageManager.GetPackagesLicensedToAnySchool(GetInstalledPackages());
        }

        /// <summary>
        /// Returns null, not an empty list, when the package root folder is missing. Otherwise it
        /// returns each package whose manifest could be read and skips folders that yield nothing.
        /// </summary>
        public IEnumerable<InstalledPackage> GetInstalledPackages()
        {
            if (!Directory.Exists(_fileSystemProvider.PackageRootFolder))
            {
                _logger.Error(string.Format("Package parent folder does not exist: {0}", _fileSystemProvider.PackageRootFolder));
                return null;
            }

            var packages = new List<InstalledPackage>();
            var rootDir = new DirectoryInfo(_fileSystemProvider.PackageRootFolder);

            if (rootDir.Exists)
            {
                foreach (var dir in rootDir.GetDirectories())
                {
                    // Type folders with no subfolders are skipped, and each subfolder is tried as
                    // one installation.
                    IEnumerable<DirectoryInfo> installationFoldersForPackage = dir.EnumerateDirectories();
                    if (!installationFoldersForPackage.Any())
                    {
                        continue;
                    }
                    foreach (var directory in installationFoldersForPackage)
                    {

                        InstalledPackage package = GetInstalledPackageFromDirectory(directory);

                        if (package != null)
                        {
                            packages.Add(package);
                        }
                    }
                }

                //This is for the IDE debug case whereby the PackageAdapter expects a SimsServiceHost. PackageAdapter does not expect the service host to have a version
                //and thus the lookup above is done without version.
                if (packages.All(x => x.Manifest.FullyQualifiedName != AppDomain.CurrentDomain.FriendlyName))
                {
                    // Builds the path of a folder named after the AppDomain, beside the base
                    // directory. For a base directory C:\app\bin\ and friendly name Host, the
                    // trailing separator is trimmed, the parent C:\app is taken, and C:\app\Host
                    // is tried.
                    DirectoryInfo debugInstall = new DirectoryInfo((Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)), AppDomain.CurrentDomain.FriendlyName)));
                    // This goes through the same manifest and version-folder resolution as the
                    // regular installation folders.
                    InstalledPackage package = GetInstalledPackageFromDirectory(debugInstall);
                    if (package != null)
                    {
                        packages.Add(package);
                    }
                    else if (package == null)
                    {
                        //This path is only taken when the service host is ran alone (without the adapter)
                        if (packages.All(x => x.Manifest.FullyQualifiedName != "SimsServiceHost"))
                        {
                            //If debugging and no installations found get release installation
                            DirectoryInfo releaseInstall = new DirectoryInfo(@"C:\Program Files (x86)\SIMS\SIMS Services Manager\SimsServiceHost");
                            packages.Add(GetInstalledPackageFromDirectory(releaseInstall));
                        }
                    }
                }

                return packages;

            }
            return null;
        }

        /// <summary>
        /// Looks inside every package type folder for an installation folder whose name equals
        /// fullyQualifiedName exactly, including case.
        /// </summary>
        public InstalledPackage GetInstalledPackage(string fullyQualifiedName)
        {
            if (!Directory.Exists(_fileSystemProvider.PackageRootFolder))
            {
                _logger.Error(string.Format("Package parent folder does not exist: {0}", _fileSystemProvider.PackageRootFolder));
                return null;
            }

            InstalledPackage installedPackage = null;
            DirectoryInfo root = new DirectoryInfo(_fileSystemProvider.PackageRootFolder);

            foreach (var packageTypeDirectory in root.GetDirectories())
            {
                // The loop does not stop at a match, so when several type folders hold such a
                // folder, the one searched last decides the result.
                DirectoryInfo packageDirectory = packageTypeDirectory.GetDirectories().FirstOrDefault(d => d.Name == fullyQualifiedName);
                if (packageDirectory != null)
                {
                    installedPackage = GetInstalledPackageFromDirectory(packageDirectory);
                }
            }

            // The debug folder beside the base directory, the same one GetInstalledPackages uses,
            // is tried only when nothing was found and the requested name is this AppDomain's own
            // name.
            if (installedPackage == null && fullyQualifiedName == AppDomain.CurrentDomain.FriendlyName)
            {
                //Cover the case where the machine doesn't have any installation folders for the package but the service host is ran directly
                DirectoryInfo debugInstall = new DirectoryInfo((Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)), AppDomain.CurrentDomain.FriendlyName)));
                return GetInstalledPackageFromDirectory(debugInstall);
            }

            return installedPackage;
        }

        /// <summary>
        /// Returns null when no manifest can be found or reading it fails, and logs both cases.
        /// </summary>
        private InstalledPackage GetInstalledPackageFromDirectory(DirectoryInfo directory)
        {
            InstalledPackage package = null;

            string strManifestPath = ManifestPath(directory);

            //This loop is here to handle the case where the installation hasn't been migrated into a "PreInstalled" folder and contains a
            //version folder from an upgrade (or incremental) installation.
            if (!File.Exists(strManifestPath))
            {
                // The directory variable is replaced, so the installation folder recorded below is
                // the chosen version folder, not the folder passed in. If no folder is chosen, the
                // original manifest path is kept and the existence check below fails.
                directory = GetHighestVersionedPackage(directory);
                if (directory != null)
                {
                    strManifestPath = ManifestPath(directory);
                }
            }

            if (File.Exists(strManifestPath))
            {
                // Any exception from deserializing the manifest, or from fetching the server index
                // below, is caught and logged and gives a null result.
                try
                {
                    using (Stream file = File.OpenRead(strManifestPath))
                    {
                        var manifest = _serializer.Deserialize<PackageManifest>(file);

                        package = new InstalledPackage
                        {
                            InstallationFolder = directory.FullName,
                            Manifest = manifest,
                            IsConfigurable = Directory.Exists(Path.Combine(directory.FullName, "SimsServiceConfiguration"))
                        };

                        // The server index is fetched again for each package read. If several
                        // entries share the name, the last one's version range is kept; if none
                        // matches, the range keeps its default.
                        foreach (PackageInfo packageInfo in _packageManager.GetServerIndex(true).Packages)
                        {
                            if (packageInfo.FullyQualifiedName == package.Manifest.FullyQualifiedName)
                            {
                                package.MinimumSimsVersion = packageInfo.MinimumSimsVersion;
                                package.MaximumSimsVersion = packageInfo.MaximumSimsVersion;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.Error(string.Format("Unable to deserialize manifest {0}", strManifestPath), e);
                    return null;
                }
            }
            else
            {
                // A missing manifest is logged, not thrown, and the method returns null.
                _logger.Error(string.Format("Package manifest does not exist under the {0}", directory));
            }

            return package;
        }

        private static string ManifestPath(DirectoryInfo directory)
        {
            return Path.Combine(directory.FullName, "manifest.subservice");
        }

        private static DirectoryInfo GetHighestVersionedPackage(DirectoryInfo directory)
        {
            var currentVersion = new Version(0, 0, 0, 0);
            DirectoryInfo highestVersionedDirectory = null;

            if (!directory.Exists)
            {
                return null;
            }

            DirectoryInfo[] versions = directory.GetDirectories();

            foreach (var dir in versions)
            {
                Version version;
                // A name that does not parse, such as PreInstalled, leaves version null and is
                // passed over.
                Version.TryParse(dir.Name, out version);

                if (version != null && version.CompareTo(currentVersion) == 1)
                {
                    currentVersion = version;
                    highestVersionedDirectory = dir;
                }
            }

            return highestVersionedDirectory ?? versions.FirstOrDefault(x => x.Name == "PreInstalled");
        }
    }
}
