/*
 * Runs three checks on the settings file in order and returns at the first failure. The file must
 * exist, pass IFileProvider's write-access check, and parse and validate against an XSD read from
 * an embedded resource of this assembly.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using CuttingEdge.Conditions;
using SimsService.Shared.SDK;
using SimsServiceHost.Common.Constants;
using SimsServiceHost.Common.Enums;
using SimsServiceHost.Common.FileSystem.Interfaces;

namespace SimsServiceHost.InternalServices.Implementaton
{
    /// <summary>
    /// Checks that Settings.xml exists, can be written and matches the embedded schema.
    /// </summary>
    internal class SettingsFileValidator : ISettingsFileValidator
    {
        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly IFileProvider _fileProvider;
        private readonly ILogger _logger;

        public SettingsFileValidator(IFileSystemProvider fileSystemProvider, IFileProvider fileProvider, ILogger logger)
        {
            Condition.Requires(fileSystemProvider, "fileSystemProvider").IsNotNull();
            Condition.Requires(fileProvider, "fileProvider").IsNotNull();
            Condition.Requires(logger, "logger").IsNotNull();

            _fileSystemProvider = fileSystemProvider;
            _fileProvider = fileProvider;
            _logger = logger;
        }

        public SettingsFileStatus FileStatusCheck()
        {
            var settingsFilePath = _fileSystemProvider.SettingsFilePath;
            if (!_fileProvider.FileExists(settingsFilePath))
            {
                return SettingsFileStatus.FileMissing;
            }

            try
            {
                _fileProvider.WriteAccessCheck(settingsFilePath);
            }
            catch (Exception ex)
            {
                // Any exception type from the write check counts as a write error here.
                _logger.Error("Settings.xml cannot be written", ex);
                return SettingsFileStatus.FileWriteError;
            }

            try
            {
                var schemas = new XmlSchemaSet();
                using (var stream = GetType().Assembly.GetManifestResourceStream(SettingsXmlConstants.XsdPath))
                using (var reader = XmlReader.Create(stream))
                {
                    schemas.Add(string.Empty, reader);
                }

                // Validate with a null handler throws XmlSchemaValidationException on the first
                // violation, which the filtered catch maps to SchemaValidationCheckError.
                XDocument.Load(settingsFilePath).Validate(schemas, null);
            }
            catch (Exception ex) when (ex is XmlException || ex is XmlSchemaValidationException || ex is IOException)
            {
                // Only XML, schema-validation and IO exceptions are mapped to a status; exceptions
                // of any other type propagate to the caller.
                _logger.Error("Settings.xml does not match its schema", ex);
                return SettingsFileStatus.SchemaValidationCheckError;
            }

            return SettingsFileStatus.NoErrors;
        }
    }
}
