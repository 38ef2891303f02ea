/*
 * Holds default settings and writes a Settings.xml, at the path given by the file system provider,
 * when no file is there yet. The file holds only the auto install and update section. The proxy
 * and database update settings objects are exposed but not written. Other components read
 * ProxySettings as their fallback.
 */
using System;
using System.Xml.Linq;
using SimsService.Shared.Implementation;
using SimsService.Shared.SDK;
using SimsServiceHost.Common.FileSystem.Interfaces;
using SimsServiceHost.Common.Models;

namespace SimsServiceHost.Common.FileSystem
{
    public class SettingsFileGenerator : ISettingsFileGenerator
    {
        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly IFileProvider _fileProvider;
        private readonly ILogger _logger;

        private const string CreatedSettingsFileDebug = "Created Settings.xml file";
        private const string CreateSettingsFileError = "Failed to create Settings.xml";

        public SettingsFileGenerator(IFileSystemProvider fileSystemProvider, IFileProvider fileProvider, ILogger logger)
        {
            _fileSystemProvider = fileSystemProvider;
            _fileProvider = fileProvider;
            _logger = logger;

            // Auto install and update are on, with updates at 02:00 (hour 2, minute 0); these
            // values reach disk only when the file is first created.
            AutoInstallAndUpdateSettings = new PackageAutoInstallAndUpdateSettings()
            {
                AutoInstall = true,
                AutoUpdate = true,
                UpdatesAtHour = 2,
                UpdatesAtMinutes = 0
            };

            ProxySettings = new ProxySettings();
            DatabaseUpdateSettings = new DatabaseUpdateSettings();
        }

        public PackageAutoInstallAndUpdateSettings AutoInstallAndUpdateSettings { get; private set; }
        public ProxySettings ProxySettings { get; private set; }
        public DatabaseUpdateSettings DatabaseUpdateSettings { get; private set; }

        public bool CreateSettingsFile()
        {
            var settingsFilePath = _fileSystemProvider.SettingsFilePath;
            // An existing file is left untouched and counts as success, whatever it contains.
            if (_fileProvider.FileExists(settingsFilePath)) return true;

            try
            {
                // Booleans are lower-cased to true or false and numbers use invariant culture, so
                // the file reads the same under any locale; the minute element is named
                // UpdatesAtMinute.
                var newSettingsContent = new XDocument(
                    new XDeclaration("1.0", "utf-8", "yes"),
                    new XElement("SIMSServicesManagerSettingsRoot",
                        new XAttribute(XNamespace.Xmlns + "xsi", "http://www.w3.org/2001/XMLSchema-instance"),
                        new XElement("PackageAutoInstallAndUpdate",
                            new XElement("AutoUpdate", AutoInstallAndUpdateSettings.AutoUpdate.ToString().ToLower()),
                            new XElement("AutoInstall", AutoInstallAndUpdateSettings.AutoInstall.ToString().ToLower()),
                            new XElement("UpdatesAtHour", AutoInstallAndUpdateSettings.UpdatesAtHour.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                            new XElement("UpdatesAtMinute", AutoInstallAndUpdateSettings.UpdatesAtMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture)))));
                // A missing settings folder or a failed write is caught below, logged and returned
                // as false rather than thrown.
                newSettingsContent.Save(settingsFilePath);

                _logger.Information(CreatedSettingsFileDebug);
            }
            catch (Exception ex)
            {
                _logger.Error(CreateSettingsFileError, ex);

                return false;
            }

            return true;
        }
    }
}
