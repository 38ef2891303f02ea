/*
 * Reads and writes the database update username and password in the settings XML file, encrypting
 * both with the crypto provider. Get starts from the defaults held by the settings file generator
 * and lays decrypted values over them only when both child elements exist. Any read failure is
 * logged, the settings file is recreated, and Get returns what it has. Save replaces, adds or
 * removes the group, and it reports write failures through a ValidationResult.
 */
using SimsServiceHost.Common.Constants;
using SimsServiceHost.Common.FileSystem.Interfaces;
using SimsServiceHost.Common.Models;
using SimsService.Shared.SDK;
using System.Linq;
using System.Xml.Linq;

namespace SimsServiceHost.Common.DatabaseUpdate
{
    public class DatabaseUpdateProvider : IDatabaseUpdateProvider
    {
        private readonly ILogger _logger;
        private readonly string _settingsFilePath;
        private readonly ISettingsFileGenerator _settingsFileGenerator;
        private readonly ICryptoProvider _cryptoProvider;
        private const string ReadingDatabaseUpdateSettingsErrorMessageForLog = "Error reading database update settings from settings.xml, using system default.";
        private const string SavingDatabaseUpdateSettingsErrorMessage = "Error saving database update settings to settings.xml.";
        private const string SavingDatabaseUpdateSettingsErrorMessageForLog = "Error saving and setting database update settings from settings.xml, will continue to use system default.";

        /// <summary>
        /// The settings path is read once here, so a later change to the provider's path is not
        /// seen.
        /// </summary>
        public DatabaseUpdateProvider(ILogger logger, IFileSystemProvider fileSystemProvider, ISettingsFileGenerator settingsFileGenerator, ICryptoProvider cryptoProvider)
        {
            _logger = logger;
            _settingsFileGenerator = settingsFileGenerator;
            _cryptoProvider = cryptoProvider;
            _settingsFilePath = fileSystemProvider.SettingsFilePath;
        }

        /// <summary>
        /// These are explicit interface implementations, so Get and Save can only be reached
        /// through an IDatabaseUpdateProvider reference.
        /// </summary>
        DatabaseUpdateSettings IDatabaseUpdateProvider.Get()
        {
            var settings = _settingsFileGenerator.DatabaseUpdateSettings;
            try
            {
                // A missing root or a missing group both give null here, and the defaults are
                // returned unchanged.
                XElement databaseUpdateSettingsElement = XDocument.Load(_settingsFilePath).Root?.Element(SettingsXmlConstants.DatabaseUpdate.Root);
                if (databaseUpdateSettingsElement == null)
                    return settings;

                var username = databaseUpdateSettingsElement.Element(SettingsXmlConstants.DatabaseUpdate.Username);
                var password = databaseUpdateSettingsElement.Element(SettingsXmlConstants.DatabaseUpdate.Password);

                // Both elements must be present; if only one is there, neither value is taken.
                if (username != null && password != null)
                {
                    settings.DatabaseUpdateUsername = _cryptoProvider.Decrypt(username.Value);
                    settings.DatabaseUpdatePassword = _cryptoProvider.Decrypt(password.Value);
                }
            }
            catch (System.Exception ex)
            {
                _logger.Error(ReadingDatabaseUpdateSettingsErrorMessageForLog, ex);
                // If the first Decrypt succeeded and the second failed, the username already set
                // on settings stays on the returned object.
                _settingsFileGenerator.CreateSettingsFile();
            }

            return settings;
        }

        ValidationResult IDatabaseUpdateProvider.Save(DatabaseUpdateSettings databaseUpdateSettings)
        {
            // The file is loaded outside the try, so a missing or malformed file throws to the
            // caller instead of becoming a ValidationResult.
            var document = XDocument.Load(_settingsFilePath);
            var settingsRootElement = document.Root;
            if (settingsRootElement == null)
            {
                throw new System.InvalidOperationException();
            }

            var previousDatabaseUpdateSettingsElement = settingsRootElement.Element(SettingsXmlConstants.DatabaseUpdate.Root);
            try
            {
                // Null or whitespace-only usernames fail this test, since null?.Length > 0 is
                // false. For example, "  " trims to length 0 and takes the removal branch. A
                // non-blank username is stored untrimmed.
                if (databaseUpdateSettings.DatabaseUpdateUsername?.Trim().Length > 0)
                {
                    var newDatabaseUpdateSettingsElement = new XElement(SettingsXmlConstants.DatabaseUpdate.Root,
                        new XElement(SettingsXmlConstants.DatabaseUpdate.Username, _cryptoProvider.Encrypt(databaseUpdateSettings.DatabaseUpdateUsername)),
                        new XElement(SettingsXmlConstants.DatabaseUpdate.Password, _cryptoProvider.Encrypt(databaseUpdateSettings.DatabaseUpdatePassword))
                    );

                    if (previousDatabaseUpdateSettingsElement != null)
                        previousDatabaseUpdateSettingsElement.ReplaceWith(newDatabaseUpdateSettingsElement);
                    else
                        settingsRootElement.Add(newDatabaseUpdateSettingsElement);
                    document.Save(_settingsFilePath);
                }
                else if (previousDatabaseUpdateSettingsElement != null)
                {
                    previousDatabaseUpdateSettingsElement.Remove();
                    document.Save(_settingsFilePath);
                }
            }
            catch (System.Exception ex)
            {
                _logger.Error(SavingDatabaseUpdateSettingsErrorMessageForLog, ex);
                return new ValidationResult(new[] { new ValidationError(SavingDatabaseUpdateSettingsErrorMessage) });
            }

            return new ValidationResult(System.Linq.Enumerable.Empty<ValidationError>());
        }
    }
}
