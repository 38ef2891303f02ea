namespace SimsServiceHost.InternalServices.Implementaton
{
    using System;

    using SimsService.Shared.SDK;

    using SimsServiceHost.Common.FileSystem.Interfaces;
    using System.Collections.Generic;
    using Common.Models;
    using System.Linq;

    using System.Xml.Linq;
    using CuttingEdge.Conditions;

    using SimsServiceHost.Common;
    using Packages.Managment.Interfaces;

    /// <summary>
    /// Provides information on whether packages should be auto installed and/or auto updated and at what times
    /// </summary>
    internal class PackageAutoInstallAndUpdateProvider : IPackageAutoInstallAndUpdateProvider
    {
        private readonly ILogger _logger;
        private readonly ISettingsFileGenerator _settingsFileGenerator;
        private readonly string _settingsFilePath;

        private const string ReadingSettingsErrorMessage = "Error reading package auto install/update settings from settings.xml, falling back on defaults.";
        private const string SavingSettingsErrorMessage = "Error saving package auto install and update settings to the settings.xml.";

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="fileSystemProvider">The settings file path will be obtained from this when required</param>
        /// <param name="settingsFileGenerator">This will be used to generate the settings file, if we can't read it</param>
        /// <param name="logger">To log errors</param>
        public PackageAutoInstallAndUpdateProvider(IFileSystemProvider fileSystemProvider, ISettingsFileGenerator settingsFileGenerator, ILogger logger)
        {
            Condition.Requires(fileSystemProvider).IsNotNull();

            // The path is read once, so later changes in the provider are not seen.
            this._settingsFilePath = fileSystemProvider.SettingsFilePath;
            this._settingsFileGenerator = settingsFileGenerator;
            this._logger = logger;
        }

        /// <summary>
        /// Get the package auto install and update settings from the settings.xml file
        /// </summary>
        /// <returns>Package auto install and update settings</returns>
        PackageAutoInstallAndUpdateSettings IPackageAutoInstallAndUpdateProvider.Get()
        {
            PackageAutoInstallAndUpdateSettings packageAutoInstallAndUpdateSettings;
            try
            {
                // If the section or any child element is missing, a NullReferenceException is
                // thrown and handled by the fallback below.
                var element = XDocument.Load(_settingsFilePath).Root.Element("PackageAutoInstallAndUpdate");

                // The XML element is "UpdatesAtMinute" but the property is UpdatesAtMinutes.
                // Booleans parse "true"/"false" in any case. Hour and minute values are not
                // range-checked.
                packageAutoInstallAndUpdateSettings = new PackageAutoInstallAndUpdateSettings()
                {
                    AutoUpdate = Boolean.Parse(element.Element("AutoUpdate").Value),
                    AutoInstall = Boolean.Parse(element.Element("AutoInstall").Value),
                    UpdatesAtHour = Int32.Parse(element.Element("UpdatesAtHour").Value),
                    UpdatesAtMinutes = Int32.Parse(element.Element("UpdatesAtMinute").Value)
                };
            }
            catch (Exception ex)
            {
                // Settings file reading exception - generate file in case file doesn't exist
                _logger.Error(ReadingSettingsErrorMessage, ex);

                // Any failure falls back here, whether the file is missing, the XML is malformed
                // or a single value does not parse. The generator is asked to create the file, and
                // its settings are returned instead of the file's.
                _settingsFileGenerator.CreateSettingsFile();
                packageAutoInstallAndUpdateSettings = _settingsFileGenerator.AutoInstallAndUpdateSettings;
            }

            return packageAutoInstallAndUpdateSettings;
        }

        /// <summary>
        /// Save the settings.xml file with supplied package auto install and update settings
        /// </summary>
        /// <param name="packageAutoInstallAndUpdateSettings">The package installation and update settings</param>
        /// <returns>Validation result</returns>
        ValidationResult IPackageAutoInstallAndUpdateProvider.Save(
            PackageAutoInstallAndUpdateSettings packageAutoInstallAndUpdateSettings)
        {
            try
            {
                var settingsXmlDocument = XDocument.Load(_settingsFilePath);
                // If the section is missing, the NullReferenceException is caught below and
                // reported as a validation error.
                var packageAutoInstallAndUpdateElement = settingsXmlDocument.Root.Element("PackageAutoInstallAndUpdate");
                // SetElementValue adds any missing child and writes booleans as "true"/"false",
                // which Boolean.Parse in Get reads back.
                packageAutoInstallAndUpdateElement.SetElementValue("AutoUpdate", packageAutoInstallAndUpdateSettings.AutoUpdate);
                packageAutoInstallAndUpdateElement.SetElementValue("AutoInstall", packageAutoInstallAndUpdateSettings.AutoInstall);
                packageAutoInstallAndUpdateElement.SetElementValue("UpdatesAtHour", packageAutoInstallAndUpdateSettings.UpdatesAtHour);
                packageAutoInstallAndUpdateElement.SetElementValue("UpdatesAtMinute", packageAutoInstallAndUpdateSettings.UpdatesAtMinutes);
                settingsXmlDocument.Save(_settingsFilePath);
            }
            catch (Exception ex)
            {
                this._logger.Error(SavingSettingsErrorMessage, ex);

                // Save never throws. Failures come back as a result holding one error with the
                // logged message.
                return new ValidationResult(new List<ValidationError>
                                                {
                                                    new ValidationError(SavingSettingsErrorMessage)
                                                });
            }

            // An empty error list means the file was written.
            return new ValidationResult(Enumerable.Empty<ValidationError>());
        }
    }
}
