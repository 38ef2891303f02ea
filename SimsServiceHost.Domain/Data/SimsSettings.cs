/*
 * Reads the SIMS connection registered on this machine and writes schools and the proxy into
 * Settings.xml under DataStoreLocation. AddRegisteredSchool follows SIMS.INI in the Windows folder
 * to Connect.INI, possibly through a redirect. It adds that server and database as a new school
 * unless one already matches, creating a minimal Settings.xml first when none exists.
 * PopulateSchoolName asks each school's database for its registered name and saves only names that
 * changed, and SetProxy records the system proxy's host and port. The methods that take a
 * dataStore argument also store it in DataStoreLocation.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using IniParser;
using IniParser.Model;
using SimsServiceHost.Common.Constants;
using SimsServiceHost.Common.Crypto;
using SimsServiceHost.Common.Services.Model;

namespace SimsServiceHost.Domain.Data
{
    /// <summary>
    /// The SIMS installation registered on this server (SIMS.INI and Connect.INI) and the school settings kept from it.
    /// </summary>
    public class SimsSettings
    {
        /// <summary>
        /// Only the first row is read; no row or a null value becomes an empty string through
        /// Convert.ToString, which callers treat as no name.
        /// </summary>
        public const string RegisteredSchoolNameQuery = "SELECT TOP 1 school_name FROM sims.db_school";
        /// <summary>
        /// Used only to ask the system proxy settings which proxy a request to this address would
        /// use; nothing is fetched from it.
        /// </summary>
        private const string ProxyProbeAddress = "http://www.example.com/";
        /// <summary>
        /// In seconds, as SqlConnectionStringBuilder expects, so that an unreachable server fails a
        /// school quickly.
        /// </summary>
        private const int ConnectTimeout = 5;
        private readonly CryptoProvider _cryptoProvider = new CryptoProvider();

        public SimsSettings()
        {
            // An appSettings value, when present, overrides the default folder under the common
            // application data path.
            DataStoreLocation = ConfigurationManager.AppSettings["dataStoreLocation"]
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SIMS\\SIMS Services Manager");
        }

        public string DataStoreLocation { get; set; }

        /// <summary>
        /// Fills the name of each school in Settings.xml from its SIMS database.
        /// </summary>
        public void PopulateSchoolName()
        {
            var settingsFile = SettingsFile(DataStoreLocation);
            if (!File.Exists(settingsFile))
            {
                return;
            }

            var document = XDocument.Load(settingsFile);
            var changed = false;
            // A missing Schools element just means there are no schools to visit.
            var schools = document.Root.Element(SettingsXmlConstants.Schools.Root);
            foreach (var school in schools == null ? Enumerable.Empty<XElement>() : schools.Elements(SettingsXmlConstants.Schools.SchoolElement))
            {
                // Each school has its own try, so an unreachable database or a missing database
                // element skips only that school and is traced.
                try
                {
                    var database = school.Element(SettingsXmlConstants.Schools.SimsDatabase.SimsDbRoot);
                    var username = (string)database.Element(SettingsXmlConstants.Schools.SimsDatabase.Username);
                    var password = (string)database.Element(SettingsXmlConstants.Schools.SimsDatabase.Password);
                    // Stored credentials may be encrypted, so Plain turns them back into text; an
                    // empty username makes GetRegisteredSchoolName use Windows authentication.
                    var name = GetRegisteredSchoolName(
                        (string)database.Element(SettingsXmlConstants.Schools.SimsDatabase.Server),
                        (string)database.Element(SettingsXmlConstants.Schools.SimsDatabase.Database),
                        Plain(username),
                        Plain(password));
                    // Blank or unchanged names leave the attribute alone, so a run that learns
                    // nothing does not rewrite the file.
                    if (!string.IsNullOrWhiteSpace(name) && name != (string)school.Attribute(SettingsXmlConstants.Schools.Name))
                    {
                        school.SetAttributeValue(SettingsXmlConstants.Schools.Name, name);
                        changed = true;
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning("Unable to read the name of school {0}: {1}", (string)school.Attribute(SettingsXmlConstants.Schools.Uid), ex.Message);
                }
            }

            if (changed)
            {
                document.Save(settingsFile);
            }
        }

        /// <summary>
        /// Adds the SIMS database registered on this server (Connect.INI) as a school, unless Settings.xml has it.
        /// </summary>
        public void AddRegisteredSchool(string dataStore)
        {
            DataStoreLocation = dataStore;
            var settingsFile = SettingsFile(dataStore);
            string serverName;
            string databaseName;
            // Without a registered SIMS connection nothing is written, not even a new
            // Settings.xml.
            if (!ReadConnection(out serverName, out databaseName))
            {
                return;
            }

            if (!File.Exists(settingsFile))
            {
                // A first install runs this before the service has first started and made Settings.xml: made here as the service makes it.
                new XDocument(new XElement("SIMSServicesManagerSettingsRoot", new XElement(SettingsXmlConstants.PackageAutoInstallAndUpdate.Root,
                    new XElement(SettingsXmlConstants.PackageAutoInstallAndUpdate.AutoUpdate, true),
                    new XElement(SettingsXmlConstants.PackageAutoInstallAndUpdate.AutoInstall, true),
                    new XElement(SettingsXmlConstants.PackageAutoInstallAndUpdate.UpdatesAtHour, 2),
                    new XElement(SettingsXmlConstants.PackageAutoInstallAndUpdate.UpdatesAtMinute, 0)))).Save(settingsFile);
            }

            var document = XDocument.Load(settingsFile);
            var schools = document.Root.Element(SettingsXmlConstants.Schools.Root);
            // A file just created above, or one with no schools yet, lacks the Schools element.
            if (schools == null)
            {
                schools = new XElement(SettingsXmlConstants.Schools.Root);
                document.Root.Add(schools);
            }

            // Matching is by server and database, ignoring case, so a school already set up under
            // another name still counts; schools without a database element are skipped.
            var registered = schools.Elements(SettingsXmlConstants.Schools.SchoolElement)
                .Select(x => x.Element(SettingsXmlConstants.Schools.SimsDatabase.SimsDbRoot))
                .Any(x => x != null
                          && string.Equals((string)x.Element(SettingsXmlConstants.Schools.SimsDatabase.Server), serverName, StringComparison.OrdinalIgnoreCase)
                          && string.Equals((string)x.Element(SettingsXmlConstants.Schools.SimsDatabase.Database), databaseName, StringComparison.OrdinalIgnoreCase));
            if (registered)
            {
                return;
            }

            string schoolName = null;
            try
            {
                // Null credentials select integrated security, that is, the account this code runs
                // under; a failed query is only traced, and the school is still added.
                schoolName = GetRegisteredSchoolName(serverName, databaseName, null, null);
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Unable to read the registered school name: {0}", ex.Message);
            }

            // The name falls back to the database name when the query failed or returned blank,
            // and each new school gets a fresh Guid.
            schools.Add(new School(Guid.NewGuid(), string.IsNullOrWhiteSpace(schoolName) ? databaseName : schoolName, serverName, databaseName, null, null).ToXml());
            document.Save(settingsFile);
        }

        /// <summary>
        /// Keeps the proxy this server uses for the web in Settings.xml.
        /// </summary>
        public void SetProxy(string dataStore)
        {
            DataStoreLocation = dataStore;
            var settingsFile = SettingsFile(dataStore);
            var probe = new Uri(ProxyProbeAddress);
            var proxy = WebRequest.GetSystemWebProxy().GetProxy(probe);
            // GetProxy returns the probe address itself when no proxy applies, so equality means
            // there is nothing to record; without Settings.xml nothing is written.
            if (!File.Exists(settingsFile) || proxy == null || proxy == probe)
            {
                return;
            }

            var document = XDocument.Load(settingsFile);
            // Only the proxy's host and port are kept; its scheme and path are dropped.
            var proxySettings = new XElement(SettingsXmlConstants.Proxy.Root,
                new XElement(SettingsXmlConstants.Proxy.Server, proxy.Host),
                new XElement(SettingsXmlConstants.Proxy.Port, proxy.Port));
            var existing = document.Root.Element(SettingsXmlConstants.Proxy.Root);
            if (existing != null)
            {
                existing.ReplaceWith(proxySettings);
            }
            else
            {
                // The new proxy element goes right after the package settings element, which
                // Settings.xml must contain here, as the file AddRegisteredSchool creates does.
                document.Root.Element(SettingsXmlConstants.PackageAutoInstallAndUpdate.Root).AddAfterSelf(proxySettings);
            }

            document.Save(settingsFile);
        }

        private static string SettingsFile(string dataStore)
        {
            return Path.Combine(dataStore, "Settings.xml");
        }

        private string Plain(string value)
        {
            // Null, empty and unencrypted values pass through unchanged; only values the provider
            // recognises as encrypted are decrypted.
            return string.IsNullOrEmpty(value) || !_cryptoProvider.IsEncrypted(value) ? value : _cryptoProvider.Decrypt(value);
        }

        private static string GetRegisteredSchoolName(string serverName, string databaseName, string username, string password)
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = serverName,
                InitialCatalog = databaseName,
                ConnectTimeout = ConnectTimeout
            };
            // With no username the connection uses Windows authentication; otherwise it uses a SQL
            // login with the given password.
            if (string.IsNullOrEmpty(username))
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = username;
                builder.Password = password;
            }

            using (var connection = new SqlConnection(builder.ConnectionString))
            using (var command = new SqlCommand(RegisteredSchoolNameQuery, connection))
            {
                connection.Open();
                return Convert.ToString(command.ExecuteScalar());
            }
        }

        private static bool ReadConnection(out string serverName, out string databaseName)
        {
            serverName = null;
            databaseName = null;
            // SIMS.INI in the Windows folder names the SIMS .NET install folder; without that file
            // or value the search ends with false.
            var simsIni = ReadIni(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), SimsIniFileConstants.FileName));
            var simsDirectory = simsIni?[SimsIniFileConstants.SetupSection][SimsIniFileConstants.SimsDotNetDirectoryKey];
            if (string.IsNullOrWhiteSpace(simsDirectory))
            {
                return false;
            }

            var connectIni = ReadIni(Path.Combine(simsDirectory, ConnectIniFileConstants.FileName));
            // A redirect names another Connect.INI, either as its folder, to which the file name
            // is appended, or as the file path itself.
            var redirect = connectIni?[ConnectIniFileConstants.SimsConnectionSection][ConnectIniFileConstants.RedirectKey];
            if (!string.IsNullOrWhiteSpace(redirect))
            {
                connectIni = ReadIni(Directory.Exists(redirect) ? Path.Combine(redirect, ConnectIniFileConstants.FileName) : redirect);
            }

            // A missing Connect.INI, or a redirect to a missing file, gives null here.
            if (connectIni == null)
            {
                return false;
            }

            serverName = connectIni[ConnectIniFileConstants.SimsConnectionSection][ConnectIniFileConstants.ServerNameKey];
            databaseName = connectIni[ConnectIniFileConstants.SimsConnectionSection][ConnectIniFileConstants.DatabaseNameKey];
            // Both values must be present; otherwise no school is added.
            return !string.IsNullOrWhiteSpace(serverName) && !string.IsNullOrWhiteSpace(databaseName);
        }

        private static IniData ReadIni(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var parser = new FileIniDataParser();
            // Duplicate keys and malformed lines are tolerated rather than failing the parse, so
            // an INI file with such lines still yields its other values.
            parser.Parser.Configuration.AllowDuplicateKeys = true;
            parser.Parser.Configuration.SkipInvalidLines = true;
            return parser.ReadFile(path);
        }
    }
}
