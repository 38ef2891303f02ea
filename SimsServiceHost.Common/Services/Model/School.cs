/*
 * Holds one school's SIMS database connection details and writes them into an XML School element.
 * ToXml builds a fresh element with new random uid attributes. UpdateXml edits an existing element
 * in place, adding, changing or removing the Username, Password and DatabaseUpdateSettings
 * children to match the current properties. The optional database-update login is written only
 * when its username contains non-whitespace text.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Linq;

namespace SimsServiceHost.Common.Services.Model
{
    [DataContract]
    public class School
    {
        public const string PasswordUnchanged = "************";

        [DataMember]
        public Guid Uid { get; set; }

        [DataMember]
        public string SchoolName { get; set; }

        [DataMember]
        public string ServerName { get; set; }

        [DataMember]
        public string DatabaseName { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public string DatabaseUpdateUsername { get; set; }

        [DataMember]
        public string DatabaseUpdatePassword { get; set; }

        public School(Guid uid, string schoolName, string serverName, string databaseName,
                      string username, string password, string databaseUpdateUsername = null, string databaseUpdatePassword = null)
        {
            Uid = uid;
            SchoolName = schoolName;
            ServerName = serverName;
            DatabaseName = databaseName;
            Username = username;
            Password = password;
            DatabaseUpdateUsername = databaseUpdateUsername;
            DatabaseUpdatePassword = databaseUpdatePassword;
        }

        public XElement ToXml()
        {
            // The uid attributes get fresh Guids on every call rather than the Uid property.
            // XAttribute throws ArgumentNullException if SchoolName is null.
            var schoolElement = new XElement("School",
                                    new XAttribute("uid", Guid.NewGuid()),
                                    new XAttribute("name", SchoolName),
                                    new XAttribute("enabled", true),
                                    new XElement("SIMSDatabase",
                                        new XAttribute("uid", Guid.NewGuid()),
                                        new XElement("ServerName", ServerName),
                                        new XElement("DatabaseName", DatabaseName)));
            // Credentials are keyed on Username alone: a non-null Username writes both elements,
            // and a null Password then gives an empty Password element.
            if (Username != null)
            {
                var database = schoolElement.Element("SIMSDatabase");
                database.Add(new XElement("Username", Username));
                database.Add(new XElement("Password", Password));
            }
            // The update login sits beside SIMSDatabase, not inside it. It uses the element name
            // UserName, unlike Username under SIMSDatabase, and readers must match each spelling
            // exactly.
            if (!string.IsNullOrWhiteSpace(DatabaseUpdateUsername))
            {
                var dataBaseUpdateSettings = new XElement("DatabaseUpdateSettings");
                dataBaseUpdateSettings.Add(new XElement("UserName", DatabaseUpdateUsername));
                dataBaseUpdateSettings.Add(new XElement("Password", DatabaseUpdatePassword));
                schoolElement.Add(dataBaseUpdateSettings);
            }
            return schoolElement;
        }

        public void UpdateXml(XElement schoolNode)
        {
            schoolNode.SetAttributeValue("name", SchoolName);
            var database = schoolNode.Element("SIMSDatabase");
            // SetElementValue creates a missing child, and a null value removes the child instead
            // of writing it. The uid attributes and the enabled flag are left as they were.
            database.SetElementValue("ServerName", ServerName);
            database.SetElementValue("DatabaseName", DatabaseName);

            // There are four cases. No element with a Username adds both children; no element and
            // no Username leaves none. An existing element with a Username overwrites both, and an
            // existing element with no Username removes both.
            if (database.Element("Username") == null)
            {
                if (Username != null)
                {
                    database.Add(new XElement("Username", Username));
                    database.Add(new XElement("Password", Password));
                }
            }
            else
            {
                if (Username != null)
                {
                    database.SetElementValue("Username", Username);
                    // If Password is null here, SetElementValue removes the Password element while
                    // Username stays.
                    database.SetElementValue("Password", Password);
                }
                else
                {
                    database.Element("Username").Remove();
                    database.Element("Password").Remove();
                }
            }

            var existingDatabaseUpdateSettings = schoolNode.Element("DatabaseUpdateSettings");
            // A null, empty or whitespace update username drops the settings. Otherwise the whole
            // element is rebuilt and then added or swapped in, rather than edited child by child.
            if (string.IsNullOrWhiteSpace(DatabaseUpdateUsername))
            {
                if (existingDatabaseUpdateSettings != null)
                {
                    existingDatabaseUpdateSettings.Remove();
                }
            }
            else
            {
                var dataBaseUpdateSettings = new XElement("DatabaseUpdateSettings");
                dataBaseUpdateSettings.Add(new XElement("UserName", DatabaseUpdateUsername));
                dataBaseUpdateSettings.Add(new XElement("Password", DatabaseUpdatePassword));

                if (existingDatabaseUpdateSettings == null)
                {
                    schoolNode.Add(dataBaseUpdateSettings);
                }
                else
                {
                    existingDatabaseUpdateSettings.ReplaceWith(dataBaseUpdateSettings);
                }
            }
        }
    }
}
