/*
 * Reads and edits the Settings.xml file in the configured data store directory, which lists
 * schools with their SIMS database connection, credentials and any extra per-school elements.
 * Reads turn each School element into a SimsInstallation, decrypting SQL credentials, and return
 * the results sorted by school name; read errors are logged, and whatever was parsed before the
 * error is still returned. Writes load the file, change it and save it back. SetSchool and
 * DeleteSchool validate first and then mark services as needing a restart. The additional-setting
 * writers go through GetSchoolElementAndSave, which throws when the file or the school is missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using CuttingEdge.Conditions;
using SimsServiceHost.Common;
using SimsServiceHost.Common.Configuration.Interfaces;
using SimsServiceHost.Common.Crypto;
using SimsServiceHost.Common.Models;
using SimsServiceHost.Common.Services.Model;
using SimsServiceHost.Domain.Data;
using SimsService.Shared.Implementation;
using SimsService.Shared.SDK;

namespace SimsServiceHost.InternalServices.Implementaton
{
    /// <summary>
    /// One instance serves three interfaces, and all of them work on the same settings file path
    /// fixed at construction.
    /// </summary>
    internal class SimsInstallationSettingsProvider : ISimsInstallationSettingsProvider, IHostedSimsAdditionalSettingsWriter, ISchoolWriter
    {
        private const string ValidationMessageSettingsFileInvalid = "Settings file invalid.";
        private const string ValidationMessageSettingsFileNotFound = "Settings file not found.";
        private const string ValidationMessageSettingsFileReadError = "Error reading Settings file.";
        private const string ValidationMessageSchoolExistsError = "School Name is already in use.";
        private const string ValidationMessageNoSchoolWarning = "There are currently no schools in the Settings file. To add a school go to the school management page.";
        private const string ValidationMessageServerDbNameInUse = "Server Name/Database Name combination is already in use.";
        private const string ValidationMessageSettingsSaveError = "Error saving Settings file.";
        private const string ValidationMessageSettingsFilePathNotSpecified = "Settings file path not specified.";

        private readonly ILogger _logger;
        /// <summary>
        /// _settingsFilePath points at Settings.xml, while _settingsLocation is the data store
        /// directory itself; the Settings class used for the restart flag is given the directory.
        /// </summary>
        private readonly string _settingsFilePath;
        private readonly string _settingsLocation;
        private readonly ICryptoProvider _cryptoProvider;
        private readonly ICryptoHelper _cryptoHelper;

        public SimsInstallationSettingsProvider(IConfigurationSettings configurationSettings, ILogger logger, ICryptoProvider cryptoProvider, ICryptoHelper cryptoHelper)
        {
            Condition.Requires(configurationSettings);
            Condition.Requires(logger).IsNotNull();
            _logger = logger;
            _cryptoProvider = cryptoProvider;
            _cryptoHelper = cryptoHelper;
            // The file name is fixed, so every read and write in this class targets Settings.xml
            // inside DataStoreLocation.
            _settingsFilePath = Path.Combine(configurationSettings.DataStoreLocation, "Settings.xml");
            _settingsLocation = configurationSettings.DataStoreLocation;
        }

        /// <summary>
        /// Returns <see cref="IEnumerable{T}"/> of <see cref="SimsInstallation"/> containing Sims installations specified in the Sims service settings file
        /// </summary>
        IEnumerable<SimsInstallation> ISimsInstallationSettingsProvider.GetSimsInstallations()
        {
            // Passing null makes the shared implementation load the file from disk.
            return GetSimsInstallations(null);
        }

        /// <summary>
        /// Returns <see cref="IEnumerable{T}"/> of <see cref="SimsInstallation"/> containing Sims installations specified in the Sims service settings file.
        /// If document is provided it is used instead of the file located in SettingsLocation.
        /// </summary>
        /// <param name="document">Settingsfile as xml.</param>
        IEnumerable<SimsInstallation> ISimsInstallationSettingsProvider.GetSimsInstallations(XDocument document)
        {
            return GetSimsInstallations(document);
        }

        /// <summary>
        /// Returns an empty sequence when there is neither a settings file nor a supplied document,
        /// or when the document has no Schools element. Otherwise it returns the parsed
        /// installations as a read-only list ordered by SchoolName.
        /// </summary>
        private IEnumerable<SimsInstallation> GetSimsInstallations(XDocument document)
        {
            if (string.IsNullOrEmpty(_settingsFilePath))
            {
                return Enumerable.Empty<SimsInstallation>();
            }

            var settingsFileExists = DoesSettingsFileExist();
            // A supplied document is read even when the file is absent; the result is empty only
            // when both are missing.
            if (document == null && settingsFileExists.Equals(false))
            {
                return Enumerable.Empty<SimsInstallation>();
            }

            var installations = new List<SimsInstallation>();
            try
            {
                // Becomes true when any school's Username and Password are not both reported as
                // encrypted by the crypto helper.
                var decryptionPerformed = false;
                var xDocument = document ?? XDocument.Load(_settingsFilePath);
                var schools = xDocument.Root.Element("Schools");
                if (schools == null)
                {
                    _logger.Warning(ValidationMessageNoSchoolWarning);
                    return Enumerable.Empty<SimsInstallation>();
                }
                foreach (var school in schools.Elements("School"))
                {
                    // A School without a SIMSDatabase child makes GetValueOrEmpty fail on the null
                    // element, and the catch below handles that failure.
                    var simsSiteElement = school.Element("SIMSDatabase");
                    // Each School needs exactly one name and one uid attribute, and the uid must
                    // parse as a Guid. A failure lands in the catch below, so schools read before
                    // it are still returned and later ones are dropped.
                    var simsInstallation = new SimsInstallation
                    {
                        SchoolName = school.Attributes().Single(x => x.Name == "name").Value,
                        Uid = Guid.Parse(school.Attributes().Single(x => x.Name == "uid").Value),
                        Database = GetValueOrEmpty(simsSiteElement, "DatabaseName"),
                        Server = GetValueOrEmpty(simsSiteElement, "ServerName"),
                        AdditionalSettings = new Dictionary<string, string>()
                    };
                    // Credentials are optional. Only when Username exists are Username and
                    // Password decrypted, so a Username without a Password element throws and ends
                    // the read.
                    if (simsSiteElement.Element("Username") != null)
                    {
                        if (!AreCredentialsEncrypted(simsSiteElement))
                        {
                            decryptionPerformed = true;
                        }
                        simsInstallation.SqlUsername = _cryptoProvider.Decrypt(simsSiteElement.Element("Username").Value);
                        simsInstallation.SqlPassword = _cryptoProvider.Decrypt(simsSiteElement.Element("Password").Value);
                    }
                    // Pick up any additional settings defined in xml
                    foreach (var additionalSetting in school.Elements().Where(x => x.Name != "SIMSDatabase"))
                    {
                        // Structured elements keep their full markup and simple ones keep only
                        // their text: <Foo a="1"/> is stored as the string <Foo a="1" /> and
                        // <Bar>x</Bar> as x. DatabaseUpdateSettings also lands here, because only
                        // SIMSDatabase is skipped. Dictionary.Add throws on a repeated element
                        // name, which stops the read in the catch.
                        if (additionalSetting.HasAttributes || additionalSetting.HasElements)
                        {
                            simsInstallation.AdditionalSettings.Add(additionalSetting.Name.ToString(), additionalSetting.ToString(SaveOptions.DisableFormatting));
                        }
                        else
                        {
                            simsInstallation.AdditionalSettings.Add(additionalSetting.Name.ToString(), additionalSetting.Value);
                        }
                    }
                    installations.Add(simsInstallation);
                }
                // When the flag is set, the document is written to Settings.xml and replaces the
                // file's contents. This also applies to a document supplied by the caller.
                if (decryptionPerformed)
                {
                    xDocument.Save(_settingsFilePath);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged but not rethrown, so a caller cannot tell a failed read from a
                // shorter list.
                _logger.Error(ValidationMessageSettingsFileReadError, ex);
            }
            // Sorting happens after the catch, so a partial list is ordered too. The read-only
            // wrapper keeps callers from adding to the result.
            return installations.OrderBy(x => x.SchoolName).ToList().AsReadOnly();
        }

        /// <summary>
        /// Sets the specified additional setting for the school with the specified <paramref name="schoolId"/>.
        /// </summary>
        /// <param name="schoolId">Unique id of the school.</param>
        /// <param name="settingName">The name of the setting.</param>
        /// <param name="content">The content to write to the setting.</param>
        void IHostedSimsAdditionalSettingsWriter.SetAdditionalSetting(Guid schoolId, string settingName, string content)
        {
            // The content becomes the element's text, so XML special characters in it are escaped
            // rather than parsed as markup.
            SetAdditionalSetting(schoolId, new XElement(settingName, content));
        }

        /// <summary>
        /// Sets the specified additional setting for the school with the specified <paramref name="schoolId"/>.
        /// </summary>
        /// <param name="schoolId">Unique id of the school.</param>
        /// <param name="additionalSetting">The additional setting to write.</param>
        void IHostedSimsAdditionalSettingsWriter.SetAdditionalSetting(Guid schoolId, XElement additionalSetting)
        {
            SetAdditionalSetting(schoolId, additionalSetting);
        }

        /// <summary>
        /// Removes the xelement for the requested schoolid setting name.
        /// </summary>
        /// <param name="schoolId">The id of the school.</param>
        /// <param name="settingName">Xelement name for the additional settings to remove.</param>
        void IHostedSimsAdditionalSettingsWriter.RemoveAdditionalSettings(Guid schoolId, string settingName)
        {
            Condition.Requires(Convert.ToString(schoolId), "schoolId").IsNotNullOrEmpty();

            GetSchoolElementAndSave(schoolId, (hostedXml, schoolXElement) =>
            {
                // Only the first child with this name is removed. If there is none, nothing
                // changes, but GetSchoolElementAndSave still saves the file.
                var xElement = schoolXElement.Element(settingName);
                if (xElement != null)
                {
                    xElement.Remove();
                }
            });
        }

        /// <summary>
        /// Checks whether the settings file exists at the specified location.
        /// </summary>
        /// <returns>true when the file exists, false when it does not exist.</returns>
        bool IHostedSimsAdditionalSettingsWriter.DoesSettingsFileExist()
        {
            return DoesSettingsFileExist();
        }

        /// <summary>
        /// Add or edits an entry in the settings file.
        /// </summary>
        /// <param name="school">School to add or edit</param>
        /// <returns>Returns validation result that indicates whether the school successfully added or edited.</returns>
        ValidationResult ISchoolWriter.SetSchool(School school)
        {
            // Checks run in this order: file path and existence, then name and server/database
            // uniqueness. Only after both pass are credentials encrypted and the file loaded.
            var settingsFileValidation = DoSettingsFileValidation();
            if (settingsFileValidation.IsValid.Equals(false))
            {
                return settingsFileValidation;
            }

            var uniqueEntryCheck = UniqueEntryCheck(school);
            if (uniqueEntryCheck.IsValid.Equals(false))
            {
                return uniqueEntryCheck;
            }

            // Encryption changes the caller's School object before the save is attempted. Its
            // credential fields hold encrypted values afterwards even if saving fails. Each
            // Password is encrypted only when its matching username is not null.
            if (school.Username != null)
            {
                school.Username = _cryptoProvider.Encrypt(school.Username);
                school.Password = _cryptoProvider.Encrypt(school.Password);
            }
            if (school.DatabaseUpdateUsername != null)
            {
                school.DatabaseUpdateUsername = _cryptoProvider.Encrypt(school.DatabaseUpdateUsername);
                school.DatabaseUpdatePassword = _cryptoProvider.Encrypt(school.DatabaseUpdatePassword);
            }

            try
            {
                var xDoc = XDocument.Load(_settingsFilePath);
                var xSettingsRootElement = xDoc.Root;
                var xSchools = xSettingsRootElement.Element("Schools");

                // An empty Uid means a new school, and any other Uid edits the existing entry.
                // EditSchool throws if no School has that uid, and the catch reports this as a
                // save error.
                if (school.Uid == Guid.Empty)
                {
                    AddSchool(school, xSettingsRootElement, xSchools);
                }
                else
                {
                    // Editing needs an existing Schools element, whereas adding creates one.
                    if (xSchools == null)
                    {
                        return new ValidationResult(new List<ValidationError>() { new ValidationError(ValidationMessageSettingsFileInvalid) });
                    }

                    EditSchool(xSchools, school);
                }
                
                xDoc.Save(_settingsFilePath);
                // The restart flag is set only after a successful save. Its own failures are
                // logged and do not change the result returned here.
                SetRestartServicesFlag(true);

                return new ValidationResult(Enumerable.Empty<ValidationError>());
            }
            catch (Exception ex)
            {
                _logger.Error("Unable to save school.", ex);
                return new ValidationResult(new List<ValidationError>()
                                                {
                                                    new ValidationError(ValidationMessageSettingsSaveError)
                                                });
            }
        }

        public void SetRestartServicesFlag(bool value)
        {
            try
            {
                // The nested initializer assigns ServicesSettings on the Root object that the
                // Settings constructor created. ServicesSettings is replaced by a new object that
                // sets only RestartRequired.
                var settings = new Settings(_settingsLocation)
                {
                    Root =
                    {
                        ServicesSettings = new ServicesSettingsType
                        {
                            RestartRequired = value
                        }
                    }
                };
                settings.Save();
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so callers such as SetSchool and DeleteSchool
                // still report success.
                _logger.Error("Unable to save RestartServicesFlag.", ex);
            }
        }

        public bool GetRestartServicesFlag()
        {
            try
            {
                var settings = new Settings(_settingsLocation);
                return settings.Root.ServicesSettings.RestartRequired;
            }
            catch
            {
                // Any exception while loading or reading, such as a null ServicesSettings, is
                // treated as no restart required.
                return false;
            }
        }

        /// <summary>
        /// Delete a school from the installed school list.
        /// </summary>
        /// <param name="id">Unique id of school to delete.</param>
        /// <returns>Returns validation result that indicates whether the school successfully deleted.</returns>
        ValidationResult ISchoolWriter.DeleteSchool(Guid id)
        {
            var settingsFileValidation = DoSettingsFileValidation();
            if (settingsFileValidation.IsValid.Equals(false))
            {
                return settingsFileValidation;
            }

            try
            {
                var xDoc = XDocument.Load(_settingsFilePath);
                var xSchools = xDoc.Root.Element("Schools");
                if (xSchools == null)
                {
                    return new ValidationResult(new List<ValidationError>() { new ValidationError(ValidationMessageSettingsFileInvalid) });
                }
                // Removes every School whose uid matches, so duplicates go too. A School without a
                // uid attribute makes Guid.Parse throw. If nothing matches, the file is still
                // saved and success is returned.
                xSchools.Elements("School").Where(x => (Guid.Parse(x.Attribute("uid").Value) == id)).Remove();
                // An emptied Schools element is removed entirely. GetSimsInstallations reports
                // that state with its no-school warning.
                if (!xSchools.Elements("School").Any())
                {
                    xSchools.Remove();
                }

                xDoc.Save(_settingsFilePath);
                SetRestartServicesFlag(true);

                return new ValidationResult(Enumerable.Empty<ValidationError>());
            }
            catch (Exception ex)
            {
                _logger.Error("Unable to delete school.", ex);
                // Any failure here, including a failed save, is reported with the read-error
                // message.
                return new ValidationResult(new List<ValidationError>()
                                                {
                                                    new ValidationError(ValidationMessageSettingsFileReadError)
                                                });
            }
        }

        private void SetAdditionalSetting(Guid schoolId, XElement additionalSetting)
        {
            // Condition throws on an empty Guid or a null element before the file is touched.
            Condition.Requires(schoolId, nameof(schoolId)).IsNotEqualTo(Guid.Empty);
            Condition.Requires(additionalSetting, nameof(additionalSetting)).IsNotNull();

            GetSchoolElementAndSave(schoolId, (hostedXml, schoolXElement) =>
            {
                // Matching is by the element's full name. An existing element is replaced in
                // place; otherwise the new one is appended as the school's last child.
                var xElement = schoolXElement.Element(additionalSetting.Name);
                if (xElement != null)
                {
                    xElement.ReplaceWith(additionalSetting);
                }
                else
                {
                    schoolXElement.Add(additionalSetting);
                }
            });
        }

        /// <summary>
        /// Returns null when the file is missing, the school has no DatabaseUpdateSettings, or
        /// either credential element is missing. Exceptions from XDocument.Load are not caught
        /// here.
        /// </summary>
        DatabaseUpdateSettings ISimsInstallationSettingsProvider.GetDatabaseUpdateSettings(Guid uid)
        {
            if (string.IsNullOrEmpty(_settingsFilePath) || !DoesSettingsFileExist())
            {
                return null;
            }

            var xdocument = XDocument.Load(_settingsFilePath);

            // The XPath compares the uid attribute as text against Guid's default format, which is
            // lower-case with hyphens, e.g. [@uid='0f8fac5b-8a4d-4c3a-9b1e-2d6a1b3c4e5f']. A uid
            // stored in upper case or in braces is not found. The root element must be named
            // SIMSServicesManagerSettingsRoot.
            var xpathToSchools = "SIMSServicesManagerSettingsRoot"
                                 + "/" + "Schools"
                                 + "/" + "School"
                                 + "[@uid='" + uid + "']"
                                 + "/" + "DatabaseUpdateSettings";

            var databaseUpdateSettingsElement = xdocument.XPathSelectElement(xpathToSchools);
            if (databaseUpdateSettingsElement == null)
            {
                return null;
            }

            // The user element here is UserName, unlike Username under SIMSDatabase. XML element
            // names are case-sensitive.
            var elementUsername = databaseUpdateSettingsElement.Element("UserName");
            var elementPassword = databaseUpdateSettingsElement.Element("Password");

            if (elementUsername == null || elementPassword == null)
            {
                return null;
            }
            
            return new DatabaseUpdateSettings
                       {
                           DatabaseUpdateUsername = _cryptoProvider.Decrypt(elementUsername.Value),
                           DatabaseUpdatePassword = _cryptoProvider.Decrypt(elementPassword.Value)
                       };
        }

        /// <summary>
        /// Loads the file, finds the School with schoolId and hands the root and that School to
        /// dowork, then saves the whole root back. It throws InvalidOperationException when the
        /// file or the school is missing. SingleOrDefault throws when two Schools share the uid,
        /// and Guid.Parse fails on a School without one.
        /// </summary>
        private void GetSchoolElementAndSave(Guid schoolId, Action<XElement, XElement> dowork)
        {
            var settingsExist = DoesSettingsFileExist();
            if (settingsExist.Equals(false))
            {
                throw new InvalidOperationException(ValidationMessageSettingsFileNotFound);
            }
            var xdoc = XElement.Load(_settingsFilePath);
            // DescendantsAndSelf includes the loaded root itself, so a root named
            // SIMSServicesManagerSettingsRoot matches. School elements at any depth under Schools
            // are searched.
            var simsServicesManagerSettingsRoot = xdoc.DescendantsAndSelf("SIMSServicesManagerSettingsRoot");
            var xelementSchools = simsServicesManagerSettingsRoot.DescendantsAndSelf("Schools");
            var xelementSchool = xelementSchools.DescendantsAndSelf("School").SingleOrDefault(x => Guid.Parse(x.Attribute("uid").Value) == schoolId);
            if (xelementSchool == null)
            {
                throw new InvalidOperationException(string.Format("{0} element not found for school '{1}'.", "Schools",
                                                                  schoolId));
            }
            dowork(xdoc, xelementSchool);

            xdoc.Save(_settingsFilePath);
        }

        /// <summary>
        /// Returns an empty string for a missing child element; siteElement itself must not be
        /// null.
        /// </summary>
        private string GetValueOrEmpty(XElement siteElement, string elementName)
        {
            var element = siteElement.Element(elementName);
            if (element == null)
            {
                return string.Empty;
            }
            return element.Value;
        }

        /// <summary>
        /// Rereads the file, and read errors there are swallowed, so the check compares against
        /// whatever was parsed. Comparisons are case-insensitive and culture-invariant. Entries
        /// with the same Uid are skipped, so an edited school does not clash with itself, while a
        /// new school with an empty Uid is checked against all. Example: with Oak on SQL1/Sims
        /// saved, adding oak fails on the name, and adding Elm on sql1/SIMS fails on the database.
        /// A name clash is reported before a database clash, and only one error is returned.
        /// </summary>
        private ValidationResult UniqueEntryCheck(School school)
        {
            var installations = GetSimsInstallations(null).ToList();
            var databaseAlreadyInUse = installations.Any(x =>
                                                (string.Compare(x.Server, school.ServerName, true, CultureInfo.InvariantCulture) == 0)
                                                && (string.Compare(x.Database, school.DatabaseName, true, CultureInfo.InvariantCulture) == 0)
                                                && (x.Uid != school.Uid));
            var nameAlreadyUsed = installations.Any(x => (string.Compare(x.SchoolName, school.SchoolName, true, CultureInfo.InvariantCulture) == 0) && (x.Uid != school.Uid));
            
            if (nameAlreadyUsed)
            {
                return new ValidationResult(new List<ValidationError>()
                                                {
                                                    new ValidationError(ValidationMessageSchoolExistsError)
                                                });
            }
            if (databaseAlreadyInUse)
            {
                return new ValidationResult(new List<ValidationError>()
                                                {
                                                    new ValidationError(ValidationMessageServerDbNameInUse)
                                                });
            }
            return new ValidationResult(Enumerable.Empty<ValidationError>());
        }

        private void AddSchool(School school, XElement settingsRoot, XElement schoolRoot)
        {
            // Creates the Schools element when it is absent, then appends the markup produced by
            // school.ToXml().
            if(schoolRoot == null)
            {
                settingsRoot.Add(new XElement("Schools"));
                schoolRoot = settingsRoot.Element("Schools");
            }
            schoolRoot.Add(school.ToXml());
        }

        private void EditSchool(XElement schoolRoot, School school)
        {
            // Single throws when no School or more than one School has the uid; SetSchool turns
            // that into a save error.
            var schoolXml = schoolRoot.Elements("School").Single(x => (Guid.Parse(x.Attribute("uid").Value) == school.Uid));
            school.UpdateXml(schoolXml);
        }

        private bool DoesSettingsFileExist()
        {
            return File.Exists(_settingsFilePath);
        }

        /// <summary>
        /// Returns the first problem found, checking for a missing path and then a missing file. An
        /// empty error list means the file is usable.
        /// </summary>
        private ValidationResult DoSettingsFileValidation()
        {
            if (string.IsNullOrEmpty(_settingsFilePath))
            {
                return new ValidationResult(new List<ValidationError>()
                                                {
                                                    new ValidationError(ValidationMessageSettingsFilePathNotSpecified)
                                                });
            }
            if (DoesSettingsFileExist().Equals(false))
            {
                return new ValidationResult(new List<ValidationError>()
                                                {
                                                    new ValidationError(ValidationMessageSettingsFileNotFound)
                                                });
            }
            return new ValidationResult(Enumerable.Empty<ValidationError>());
        }

        /// <summary>
        /// Both Username and Password must be reported encrypted for the pair to count as
        /// encrypted; one plain value is enough to return false.
        /// </summary>
        private bool AreCredentialsEncrypted(XElement simsDatabaseElement)
        {
            var userIsEncrypted = _cryptoHelper.AreCredentialsEncrypted(simsDatabaseElement, "Username");
            var passwordIsEncrypted = _cryptoHelper.AreCredentialsEncrypted(simsDatabaseElement, "Password");
            return userIsEncrypted && passwordIsEncrypted;
        }

    }
}
