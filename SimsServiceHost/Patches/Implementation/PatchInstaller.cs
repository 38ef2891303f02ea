/*
 * Applies the SQL patches shipped in a package's _Patches folder to every SIMS installation
 * licensed for that package. InstallPrerequisites first extracts the package's _Patches entries
 * into a working folder, while VerifyPrerequisites reuses an installed package's folder. Both then
 * run ProcessPatchesFolder, which checks each patch zip's signature, matches patch IDs one-for-one
 * against the manifest's RequiredPatches and splits the SQL into batches before any database is
 * touched. Each licensed installation gets its own connection, and ApplyPatchData runs only
 * patches that its database lists neither as applied nor as withdrawn. Per-installation results
 * fold into one status.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Ionic.Zip;
using Unity;
using SimsService.Shared.SDK;
using SimsServiceHost.Common.DatabaseUpdate;
using SimsServiceHost.Common.FileSystem.Interfaces;
using SimsServiceHost.Common.Models;
using SimsServiceHost.Enums;
using SimsServiceHost.InternalServices;
using SimsServiceHost.Loader.Models;
using SimsServiceHost.Patches.Model;
using SimsServiceHost.Utils;

namespace SimsServiceHost.Patches.Implementation
{
    internal class PatchInstaller : IPatchInstaller
    {
        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly IZipFileService _zipFileService;
        private readonly ISignatureVerifier _signatureVerifier;
        private readonly ILicenseInformationProvider _licenseInformationProvider;
        private readonly IConnectionStringFactory _connectionStringFactory;
        private readonly ISimsInstallationSettingsProvider _simsInstallationSettingsProvider;
        private readonly IDatabaseUpdateProvider _databaseUpdateProvider;
        private readonly SimsService.Shared.SDK.ILogger _logger;

        public PatchInstaller(IFileSystemProvider fileSystemProvider, IZipFileService zipFileService, ISignatureVerifier signatureVerifier, ILicenseInformationProvider licenseInformationProvider, IConnectionStringFactory connectionStringFactory, ISimsInstallationSettingsProvider simsInstallationSettingsProvider, IDatabaseUpdateProvider databaseUpdateProvider, SimsService.Shared.SDK.ILogger logger)
        {
            _fileSystemProvider = fileSystemProvider;
            _zipFileService = zipFileService;
            _signatureVerifier = signatureVerifier;
            _licenseInformationProvider = licenseInformationProvider;
            _connectionStringFactory = connectionStringFactory;
            _simsInstallationSettingsProvider = simsInstallationSettingsProvider;
            _databaseUpdateProvider = databaseUpdateProvider;
            _logger = logger;
        }

        public PrerequisitesInstallationStatus InstallPrerequisites(string packagePath)
        {
            // The manifest is read from the same zip, and its FullyQualifiedVersionedName names
            // the working subfolder, so each package version extracts into its own place.
            var manifest = ZipHelper.GetObjectFromZip<PackageManifest>(packagePath, "manifest.subservice");
            var name = manifest.FullyQualifiedVersionedName;
            var path = Path.Combine(_fileSystemProvider.WorkingFolder, name);
            Directory.CreateDirectory(path);

            using (var packageFile = _zipFileService.Read(packagePath))
            {
                // Every entry is checked, not just the _Patches ones, and the whole package is
                // rejected before any file is written if one would resolve outside the working
                // folder.
                EnsureEntriesWithinFolder(packageFile, path);
                // Only entries under the archive's _Patches directory are extracted, keeping their
                // archive path, which yields <working folder>\<name>\_Patches where
                // ProcessPatchesFolder looks; existing files with the same name are overwritten.
                packageFile.ExtractSelectedEntries("*", "_Patches", path, ExtractExistingFileAction.OverwriteSilently);
            }

            return ProcessPatchesFolder(path, manifest, name);
        }

        private static void EnsureEntriesWithinFolder(ZipFile zip, string folder)
        {
            // With the separator appended, root C:\W\P\ accepts C:\W\P\_Patches\1.XML, but it
            // rejects an entry ..\x.sql resolving to C:\W\x.sql and a path in a sibling folder
            // C:\W\P2\.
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

        /// <summary>
        /// Runs the same processing against an installed package's own folder, so it also applies
        /// any patch the target databases have not recorded yet, rather than only checking them.
        /// </summary>
        public PrerequisitesInstallationStatus VerifyPrerequisites(InstalledPackage package)
        {
            var installationFolder = package.InstallationFolder;
            var manifest = package.Manifest;
            var versionQualifiedName = manifest.FullyQualifiedVersionedName;

            return ProcessPatchesFolder(installationFolder, manifest, versionQualifiedName);
        }

        private PrerequisitesInstallationStatus ProcessPatchesFolder(string packageFolder, PackageManifest manifest, string versionQualifiedName)
        {
            // Duplicates are dropped and a null list counts as empty; each XML file then removes
            // its own ID, e.g. [101, 101, 205] becomes [101, 205] before the loop.
            var requiredPatches = manifest.RequiredPatches?.Distinct().ToList() ?? new List<int>();
            var patchesFolder = Path.Combine(packageFolder, "_Patches");

            // A missing _Patches folder yields no files, which leads to Success when the manifest
            // also requires none; sorting the paths fixes the order in which patches are applied.
            var patchFiles = !Directory.Exists(patchesFolder) ? Enumerable.Empty<string>() : Directory.GetFiles(patchesFolder, "*.XML").OrderBy(n => n);

            // Verify all patches, abort if any fail verification
            var patchList = new List<PatchData>();

            foreach (var xmlPath in patchFiles)
            {
                // Swaps the last three characters, turning ...\_Patches\P101.XML into
                // ...\_Patches\P101.ZIP; the signature check is made on that zip, so it has to sit
                // next to its definition.
                var zipPath = xmlPath.Substring(0, xmlPath.Length - 3) + "ZIP";

                var verificationStatus = _signatureVerifier.VerifySignature(zipPath);
                switch (verificationStatus)
                {
                    case VerificationStatus.Valid:
                        {
                            var patchDefinition = PatchDefinition.Parse(xmlPath);
                            // A definition naming any school code makes the whole run Invalid, not
                            // just that patch.
                            if (patchDefinition.SchoolCode != null)
                            {
                                _logger.Error($"Could not apply patch {xmlPath} for {versionQualifiedName}: Patch is school-specific.");
                                return PrerequisitesInstallationStatus.Invalid;
                            }

                            // Remove fails both for an ID the manifest never listed and for a
                            // second file carrying an ID already consumed, e.g. two files both
                            // declaring 101 against [101, 205].
                            if (!requiredPatches.Remove(patchDefinition.PatchId))
                            {
                                _logger.Error($"Patch {patchDefinition.PatchId} from {xmlPath} for {versionQualifiedName} is in the package but not in the package metadata.");
                                return PrerequisitesInstallationStatus.Invalid;
                            }

                            // All patch zips are read into memory here, before any connection
                            // opens, so every Invalid result and any exception from reading a zip
                            // leaves all databases unchanged.
                            var batches = GetSqlBatches(zipPath);

                            patchList.Add(new PatchData(patchDefinition, batches));
                            break;
                        }

                    default:
                        _logger.Error($"Could not verify patch {xmlPath} for {versionQualifiedName}: {verificationStatus}");
                        return PrerequisitesInstallationStatus.Invalid;
                }
            }

            // Anything left was required by the manifest but shipped in no XML file.
            if (requiredPatches.Count != 0)
            {
                _logger.Error("Patches " + string.Join(", ", requiredPatches) + " are listed in the package metadata for " + versionQualifiedName + " but are not in the package.");
                return PrerequisitesInstallationStatus.Invalid;
            }

            if (patchList.Count == 0)
            {
                _logger.Information("No patches required for " + versionQualifiedName + ".");
                return PrerequisitesInstallationStatus.Success;
            }

            // Find all installations of applicable SIMS services

            var installations = GetLicensedInstallations(manifest);
            // Having patches but no licensed installation is treated as a package problem
            // (Invalid), not as a Failure.
            if (installations.Count == 0)
            {
                _logger.Error("Could not find any licensed SIMS installations for " + versionQualifiedName + ".");
                return PrerequisitesInstallationStatus.Invalid;
            }

            // Apply patches where appropriate
            var failures = new List<SimsService.Shared.Implementation.SimsInstallation>();

            // The default settings are fetched at most once, and only if some installation has no
            // settings of its own.
            var defaultDatabaseUpdateSettings = new Lazy<DatabaseUpdateSettings>(() => _databaseUpdateProvider.Get());
            foreach (var installation in installations)
            {
                try
                {
                    var databaseUpdateSettings = _simsInstallationSettingsProvider.GetDatabaseUpdateSettings(installation.Uid) ?? defaultDatabaseUpdateSettings.Value;
                    // A missing username fails just this installation; the loop continues with the
                    // next one.
                    if (databaseUpdateSettings == null || string.IsNullOrWhiteSpace(databaseUpdateSettings.DatabaseUpdateUsername))
                    {
                        _logger.Error("Cannot apply patches to " + installation.SchoolName + " because no database update settings are unavailable.");
                        failures.Add(installation);
                        continue;
                    }

                    using (var connection = new SqlConnection(_connectionStringFactory.GetConnectionString(installation.Server, installation.Database, false, databaseUpdateSettings.DatabaseUpdateUsername, databaseUpdateSettings.DatabaseUpdatePassword)))
                    {
                        connection.Open();
                        // A false result or an exception counts the installation as failed;
                        // patches and batches that ran before the error are not undone, since no
                        // transaction wraps them.
                        if (!ApplyPatchData(connection, patchList, versionQualifiedName, installation))
                        {
                            failures.Add(installation);
                        }
                    }
                }
                catch (Exception e)
                {
                    failures.Add(installation);
                    _logger.Error("Error applying patches to " + installation.SchoolName + ".", e);
                }
            }

            if (failures.Count == 0)
            {
                return PrerequisitesInstallationStatus.Success;
            }

            // For example, with three installations one failure gives PartialSuccess and three
            // failures give Failure.
            if (failures.Count == installations.Count)
            {
                return PrerequisitesInstallationStatus.Failure;
            }

            return PrerequisitesInstallationStatus.PartialSuccess;
        }

        private bool ApplyPatchData(SqlConnection dbConnection, List<PatchData> patchDatas, string versionQualifiedName, SimsService.Shared.Implementation.SimsInstallation installation)
        {
            // Both sets are read once per installation before any patch runs; IDs in patchDatas
            // are already distinct, so patches applied in this loop need not be added to them.
            var appliedPatches = GetAppliedPatches(dbConnection);
            var withdrawnPatches = GetWithdrawnPatches(dbConnection);

            foreach (var patchData in patchDatas)
            {
                var patchId = patchData.PatchDefinition.PatchId;
                // Withdrawn is checked first, so a patch that is both withdrawn and logged as
                // applied is reported as withdrawn.
                if (withdrawnPatches.Contains(patchId))
                {
                    _logger.Debug($"Patch {patchId} from {versionQualifiedName} has been withdrawn at {installation.SchoolName}, skipping.");
                }
                else if (appliedPatches.Contains(patchId))
                {
                    _logger.Debug($"Patch {patchId} from {versionQualifiedName} has already been applied to {installation.SchoolName}, skipping.");
                }
                else
                {
                    foreach (var sql in patchData.Batches)
                    {
                        using (var command = new SqlCommand(sql, dbConnection))
                        {
                            try
                            {
                                command.ExecuteNonQuery();
                            }
                            catch (Exception e)
                            {
                                _logger.Error($"Error applying patch {patchId} to {installation.SchoolName}.", e);
                                // Stops at the first failing batch: the later batches of this
                                // patch and all later patches are not attempted for this
                                // installation.
                                return false;
                            }
                        }
                    }

                    _logger.Debug($"Patch {patchId} from {versionQualifiedName} applied to {installation.SchoolName}.");
                }
            }

            return true;
        }

        private static HashSet<int> GetAppliedPatches(SqlConnection dbConnection)
        {
            var result = new HashSet<int>();
            using (var appliedPatches = new SqlCommand("select patch_id from sims.db_update_log", dbConnection))
            using (var reader = appliedPatches.ExecuteReader())
            {
                while (reader.Read())
                {
                    // GetInt32 needs the column to hold a non-null int; any other value throws out
                    // of ApplyPatchData and is caught for that installation by
                    // ProcessPatchesFolder.
                    var patchId = reader.GetInt32(0);
                    result.Add(patchId);
                }
            }
            return result;
        }

        private static HashSet<int> GetWithdrawnPatches(SqlConnection dbConnection)
        {
            var result = new HashSet<int>();
            using (var withdrawnPatches = new SqlCommand("select patch_id from sims.db_withdrawn_patch", dbConnection))
            using (var reader = withdrawnPatches.ExecuteReader())
            {
                while (reader.Read())
                {
                    var patchId = reader.GetInt32(0);
                    result.Add(patchId);
                }
            }
            return result;
        }

        private List<SimsService.Shared.Implementation.SimsInstallation> GetLicensedInstallations(PackageManifest manifest)
        {
            var result = new List<SimsService.Shared.Implementation.SimsInstallation>();

            foreach (var installation in _simsInstallationSettingsProvider.GetSimsInstallations())
            {
                var packageInformation = _licenseInformationProvider.GetLicensedPackagesForSchool(installation);
                // An installation qualifies when its licensed FullyQualifiedNames contain the
                // manifest's FullyQualifiedName; the version plays no part.
                if (packageInformation.FullyQualifiedNames.Contains(manifest.FullyQualifiedName))
                {
                    result.Add(installation);
                }
            }

            return result;
        }

        private static List<string> GetSqlBatches(string patchFilename)
        {
            var result = new List<string>();
            using (var zip = new ZipFile(patchFilename))
            {
                // Only .SQL entries, in any letter case, are used, sorted by file name so that
                // multi-file patches run in name order.
                foreach (var entry in zip
                    .Where(e => e.FileName.EndsWith(".SQL", StringComparison.InvariantCultureIgnoreCase))
                    .OrderBy(e => e.FileName))
                {
                    using (var zipStream = entry.OpenReader())
                    using (var sqlStream = new StreamReader(zipStream))
                    {
                        var batch = new StringBuilder();
                        string line;
                        while ((line = sqlStream.ReadLine()) != null)
                        {
                            // A line that is just GO, in any case and with surrounding spaces,
                            // ends a batch and is itself dropped; consecutive GO lines yield no
                            // empty batch, e.g. "A", "GO", "go", "B" gives batches A and B.
                            if (line.Trim().Equals("GO", StringComparison.InvariantCultureIgnoreCase))
                            {
                                if (batch.Length > 0)
                                {
                                    result.Add(batch.ToString());
                                    batch.Clear();
                                }
                            }
                            else
                            {
                                batch.AppendLine(line);
                            }
                        }

                        // Text after the last GO, or a whole file with no GO, becomes a final
                        // batch.
                        if (batch.Length > 0)
                        {
                            result.Add(batch.ToString());
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Pairs a verified patch's definition with its SQL batches, prepared before any database
        /// is opened.
        /// </summary>
        private struct PatchData
        {
            public PatchDefinition PatchDefinition { get; private set; }

            public List<string> Batches { get; private set; }

            public PatchData(PatchDefinition patchDefinition, List<string> batches) : this()
            {
                PatchDefinition = patchDefinition;
                Batches = batches;
            }
        }
    }
}
