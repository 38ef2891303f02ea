/*
 * Fetches the package server's packages.json index and caches it on disk with a ModifiedOn stamp.
 * It compares the index with installed packages and each school's licences to list what can be
 * installed or upgraded. GetServerIndex serves the cached copy while it is younger than the
 * configured interval; otherwise it downloads, stamps, re-caches and returns the index. On any
 * failure it falls back to the cached copy, or to an empty index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CuttingEdge.Conditions;
using SimsService.Shared.SDK;
using SimsServiceHost.Common.Configuration.Interfaces;
using SimsServiceHost.Common.Extensions;
using SimsServiceHost.Common.FileSystem.Interfaces;
using SimsServiceHost.Common.Services.Model;
using SimsServiceHost.InternalServices;
using SimsServiceHost.Loader.Models;
using SimsServiceHost.Model;
using SimsServiceHost.Packages.Managment.Interfaces;
using SimsServiceHost.Packages.Models;
using Version = SimsServiceHost.Common.Version;

namespace SimsServiceHost.Packages.Managment
{
    /// <summary>
    ///     The package server's index (packages.json, cached in the data store) and what it offers to the schools' licences.
    /// </summary>
    internal class PackageManager : IPackageManager
    {
        private const string PackagesJsonFileName = "packages.json";
        /// <summary>
        /// Static, so every PackageManager instance sees the outcome of whichever instance last
        /// attempted a download.
        /// </summary>
        private static bool _hasReadJsonFileSuccessfully;
        private readonly IConfigurationSettings _configurationSettings;
        private readonly ISettingsResourceDownloader _settingsResourceDownloader;
        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly IFileProvider _fileProvider;
        private readonly ISerializer _serializer;
        private readonly IDateTimeProvider _dateTimeProvider;
        private readonly ISimsInstallationSettingsService _simsInstallationSettingsService;
        private readonly ILicenseInformationProvider _licenseInformationProvider;
        private readonly ILogger _logger;

        public PackageManager(IConfigurationSettings configurationSettings, ISettingsResourceDownloader settingsResourceDownloader,
            IFileSystemProvider fileSystemProvider, IFileProvider fileProvider, ISerializer serializer, IDateTimeProvider dateTimeProvider,
            ISimsInstallationSettingsService simsInstallationSettingsService, ILicenseInformationProvider licenseInformationProvider, ILogger logger)
        {
            Condition.Requires(configurationSettings, "configurationSettings").IsNotNull();
            Condition.Requires(settingsResourceDownloader, "settingsResourceDownloader").IsNotNull();
            Condition.Requires(fileSystemProvider, "fileSystemProvider").IsNotNull();
            Condition.Requires(fileProvider, "fileProvider").IsNotNull();
            Condition.Requires(serializer, "serializer").IsNotNull();
            Condition.Requires(dateTimeProvider, "dateTimeProvider").IsNotNull();
            Condition.Requires(simsInstallationSettingsService, "simsInstallationSettingsService").IsNotNull();
            Condition.Requires(licenseInformationProvider, "licenseInformationProvider").IsNotNull();
            Condition.Requires(logger, "logger").IsNotNull();

            _configurationSettings = configurationSettings;
            _settingsResourceDownloader = settingsResourceDownloader;
            _fileSystemProvider = fileSystemProvider;
            _fileProvider = fileProvider;
            _serializer = serializer;
            _dateTimeProvider = dateTimeProvider;
            _simsInstallationSettingsService = simsInstallationSettingsService;
            _licenseInformationProvider = licenseInformationProvider;
            _logger = logger;
        }

        public IEnumerable<AvailablePackagesWithSchoolSimsVersionCheck> GetPackagesLicensedToAnySchool(IEnumerable<InstalledPackage> currentlyInstalledServices)
        {
            // Null input and null entries are tolerated. The list is materialised once because it
            // is searched for every index entry.
            var installed = (currentlyInstalledServices ?? Enumerable.Empty<InstalledPackage>()).Where(x => x != null).ToList();
            var licences = new List<SimsAvailablePackagesAndSchemaVersion>();
            foreach (var simsInstallation in _simsInstallationSettingsService.GetSimsInstallations())
            {
                // A school whose database cannot be read is logged and left out, so its licences
                // make no package available.
                try
                {
                    licences.Add(_licenseInformationProvider.GetLicensedPackagesForSchool(simsInstallation));
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("School '{0}' - reading its licensed packages failed", simsInstallation.SchoolName), ex);
                }
            }

            var available = new List<AvailablePackagesWithSchoolSimsVersionCheck>();
            // Download failures are caught inside GetServerIndex, so at worst this loop sees an
            // empty package list.
            foreach (var packageInfo in GetServerIndex(true).Packages)
            {
                // A package is offered only if at least one readable school lists its exact fully
                // qualified name.
                var licensedSchools = licences.Where(x => x.FullyQualifiedNames.Contains(packageInfo.FullyQualifiedName)).ToList();
                if (!licensedSchools.Any())
                {
                    continue;
                }

                // If several installed entries share the name, the first one decides.
                var current = installed.FirstOrDefault(x => x.Manifest.FullyQualifiedName == packageInfo.FullyQualifiedName);
                // Installed packages at the same or a newer version are skipped. Example: with 2.1
                // installed, server 2.0 or 2.1 is skipped, while server 2.2 is offered as an
                // upgrade with CurrentVersion 2.1.
                if (current != null && current.Manifest.Version.CompareTo(packageInfo.Version) >= 0)
                {
                    continue;
                }

                // Compatibility is judged only over the licensing schools, so a package is still
                // offered when some of them fall outside its window; the flag then reads false.
                available.Add(new AvailablePackagesWithSchoolSimsVersionCheck
                {
                    Name = packageInfo.Name,
                    FullyQualifiedName = packageInfo.FullyQualifiedName,
                    Version = packageInfo.Version,
                    CurrentVersion = current?.Manifest.Version,
                    IsUpgradeToInstalledPackage = current != null,
                    PackageType = packageInfo.Type,
                    MinimumSimsVersion = packageInfo.MinimumSimsVersion,
                    MaximumSimsVersion = packageInfo.MaximumSimsVersion,
                    ForceInstall = packageInfo.ForceInstall,
                    ForceUpdate = packageInfo.ForceUpdate,
                    Patches = packageInfo.Patches,
                    IsCompatibleWithAllLicensedSchools = licensedSchools.All(x => IsWithin(x.SchemaVersion, packageInfo))
                });
            }

            return available;
        }

        public ServerIndex GetServerIndex(bool useCachedCopyIfAvailable)
        {
            var cachedFilePath = Path.Combine(_fileSystemProvider.CachedFolder, PackagesJsonFileName);
            // The cache is read up front on every call, even when a download follows, so it is
            // ready as the fallback.
            var cached = ReadCachedIndex(cachedFilePath);
            // Example: an index cached at 10:00 with a 60-minute interval is served until just
            // before 11:00; from 11:00 the strict > fails and a download is tried. Passing false
            // always tries a download.
            if (useCachedCopyIfAvailable && cached != null
                && cached.ModifiedOn.AddMinutes(_configurationSettings.GetPackagesJsonCacheInterval()) > _dateTimeProvider.Now())
            {
                return cached;
            }

            try
            {
                // The URL is the configured packageServer value with packages.json appended as a
                // relative URI.
                var packagesJsonFileBytes = _settingsResourceDownloader.DownloadBytes(_configurationSettings["packageServer"].AppendRelativeUri(PackagesJsonFileName));
                ServerIndex serverIndex;
                using (var stream = new MemoryStream(packagesJsonFileBytes))
                {
                    serverIndex = _serializer.Deserialize<ServerIndex>(stream);
                }

                // A missing packages array becomes an empty list, so callers can enumerate without
                // null checks.
                serverIndex.Packages = serverIndex.Packages ?? new List<PackageInfo>();
                // The local fetch time overrides any ModifiedOn in the downloaded JSON and is what
                // the freshness check above reads back.
                serverIndex.ModifiedOn = _dateTimeProvider.Now();
                using (var stream = new MemoryStream())
                {
                    // The stamped index is serialised again rather than saving the raw bytes, so
                    // the cached file carries ModifiedOn. A failure writing the cache also lands
                    // in the catch below. The download is then reported as unsuccessful and the
                    // older cache is returned.
                    _serializer.Serialize(stream, serverIndex);
                    _fileSystemProvider.CreateCachedFolderIfNotExists();
                    _fileProvider.WriteAllBytes(cachedFilePath, stream.ToArray());
                }

                _hasReadJsonFileSuccessfully = true;
                return serverIndex;
            }
            catch (Exception ex)
            {
                _hasReadJsonFileSuccessfully = false;
                _logger.Error(string.Format("Unable to read {0} from the package server", PackagesJsonFileName), ex);
            }

            // Reached only after a failure: the stale cache if one could be read, otherwise an
            // empty index, never null.
            return cached ?? new ServerIndex { Packages = new List<PackageInfo>() };
        }

        public bool HasReadJsonFileSuccessfully()
        {
            // Forces a download attempt past the cache so the flag reflects a fresh try; the index
            // itself is discarded.
            GetServerIndex(false);
            return _hasReadJsonFileSuccessfully;
        }

        private ServerIndex ReadCachedIndex(string cachedFilePath)
        {
            // Any read or deserialisation error is logged and treated as no cache, so a corrupt
            // file just forces a download.
            try
            {
                if (!_fileProvider.FileExists(cachedFilePath))
                {
                    return null;
                }

                using (var stream = new MemoryStream(_fileProvider.ReadAllBytes(cachedFilePath)))
                {
                    var serverIndex = _serializer.Deserialize<ServerIndex>(stream);
                    serverIndex.Packages = serverIndex.Packages ?? new List<PackageInfo>();
                    return serverIndex;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Unable to read the cached {0}", PackagesJsonFileName), ex);
                return null;
            }
        }

        private static bool IsWithin(Version schemaVersion, PackageInfo packageInfo)
        {
            // Both bounds are inclusive and a null bound is open-ended, the same rule as
            // LicenseInformationProvider, applied here to each licensing school's schema version.
            return (ReferenceEquals(packageInfo.MinimumSimsVersion, null) || schemaVersion.CompareTo(packageInfo.MinimumSimsVersion) >= 0)
                   && (ReferenceEquals(packageInfo.MaximumSimsVersion, null) || schemaVersion.CompareTo(packageInfo.MaximumSimsVersion) <= 0);
        }
    }
}
