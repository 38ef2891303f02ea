/*
 * Builds a menu of available logs and reads single logs, rescanning the log folder on each call.
 * LogFiles turns file names into (name, day, path) entries. The live file is dated by its last
 * write time and rolled files by their date suffix, and the host's own log name is mapped to the
 * host's fully qualified name. GetLogsForMenu groups these entries by name and attaches friendly
 * names from installed manifests. GetLog picks the entry matching a name and day and returns its
 * lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CuttingEdge.Conditions;
using SimsServiceHost.Common.Constants;
using SimsServiceHost.Common.FileSystem.Interfaces;
using SimsServiceHost.Common.Services.Model;
using SimsServiceHost.Packages.Discovery.Interfaces;

namespace SimsServiceHost.InternalServices.Implementaton
{
    /// <summary>
    /// The log files of the data store's Logs folder: the host's servicehost.log and each package's &lt;fqn&gt;.log,
    /// with the files rolled over each day (&lt;name&gt;.log.yyyy-MM-dd).
    /// </summary>
    internal class LogInformationProvider : ILogInformationProvider
    {
        private const string LogExtension = ".log";
        private const string RolledDateFormat = "yyyy-MM-dd";
        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly IPackageDiscovery _packageDiscovery;

        public LogInformationProvider(IFileSystemProvider fileSystemProvider, IPackageDiscovery packageDiscovery)
        {
            Condition.Requires(fileSystemProvider, "fileSystemProvider").IsNotNull();
            Condition.Requires(packageDiscovery, "packageDiscovery").IsNotNull();

            _fileSystemProvider = fileSystemProvider;
            _packageDiscovery = packageDiscovery;
        }

        public IEnumerable<PackageFqnWithDatesOfLogs> GetLogsForMenu()
        {
            // A null package list and null entries are tolerated. Grouping first keeps the first
            // manifest's friendly name when a package appears twice, where ToDictionary alone
            // would throw on the duplicate key.
            var friendlyNames = (_packageDiscovery.GetInstalledPackages() ?? Enumerable.Empty<Loader.Models.InstalledPackage>())
                .Where(x => x != null)
                .GroupBy(x => x.Manifest.FullyQualifiedName)
                .ToDictionary(x => x.Key, x => x.First().Manifest.FriendlyName);
            // The host has no manifest, so its entry is set by hand, overwriting any package with
            // the same fully qualified name.
            friendlyNames[ServicesManagerConstants.SimsServiceHostFullyQualifiedName] = ServicesManagerConstants.FriendlyName;

            // Logs whose name matches no installed package show their raw name. Each entry's days
            // are de-duplicated and listed newest first, and entries are sorted by friendly name.
            return LogFiles()
                .GroupBy(x => x.Item1)
                .Select(x => new PackageFqnWithDatesOfLogs
                {
                    FullyQualifiedName = x.Key,
                    FriendlyName = friendlyNames.ContainsKey(x.Key) ? friendlyNames[x.Key] : x.Key,
                    DatesOfLogs = x.Select(y => y.Item2).Distinct().OrderByDescending(y => y).ToList()
                })
                .OrderBy(x => x.FriendlyName)
                .ToList();
        }

        public IEnumerable<string> GetLog(string fullyQualifiedName, string logDate)
        {
            // DateTime.Parse throws FormatException on an unparseable date. The time part is
            // dropped, so matching is by day only.
            var date = DateTime.Parse(logDate, CultureInfo.InvariantCulture).Date;
            // If the live file and a rolled file fall on the same day, the one the directory
            // listing yields first is taken.
            var logFile = LogFiles().FirstOrDefault(x => x.Item1 == fullyQualifiedName && x.Item2 == date);
            if (logFile == null)
            {
                return Enumerable.Empty<string>();
            }

            var lines = new List<string>();
            // Sharing ReadWrite and Delete lets the log be read while a logger still holds it open
            // for writing or rolls it over.
            using (var stream = new FileStream(logFile.Item3, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    lines.Add(line);
                }
            }

            return lines;
        }

        /// <summary>
        /// Each log file as (fully qualified name, day, path).
        /// </summary>
        private IEnumerable<Tuple<string, DateTime, string>> LogFiles()
        {
            if (!Directory.Exists(_fileSystemProvider.LogFolder))
            {
                yield break;
            }

            // The pattern matches both name.log and name.log.<date>, plus stray names that the
            // checks below skip.
            foreach (var file in new DirectoryInfo(_fileSystemProvider.LogFolder).GetFiles("*" + LogExtension + "*"))
            {
                string name;
                DateTime date;
                if (file.Name.EndsWith(LogExtension, StringComparison.OrdinalIgnoreCase))
                {
                    name = file.Name.Substring(0, file.Name.Length - LogExtension.Length);
                    // Dating the live file by its last write means a live file untouched since
                    // yesterday lists under yesterday.
                    date = file.LastWriteTime.Date;
                }
                else
                {
                    // LastIndexOf finds the final ".log.", so a name that itself contains ".log."
                    // keeps it. An index of 0 (nothing before it), no match at all, or a suffix
                    // not in yyyy-MM-dd form skips the file.
                    var index = file.Name.LastIndexOf(LogExtension + ".", StringComparison.OrdinalIgnoreCase);
                    if (index <= 0 || !DateTime.TryParseExact(file.Name.Substring(index + LogExtension.Length + 1), RolledDateFormat,
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                    {
                        continue;
                    }

                    name = file.Name.Substring(0, index);
                }

                // This comparison is ordinal and case-sensitive, unlike the extension checks
                // above.
                if (name == ServicesManagerConstants.LogFileName)
                {
                    name = ServicesManagerConstants.SimsServiceHostFullyQualifiedName;
                }

                yield return Tuple.Create(name, date, file.FullName);
            }
        }
    }
}
