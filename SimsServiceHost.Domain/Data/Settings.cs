/*
 * Loads Settings.xml into an XDocument, maps chosen parts onto typed objects with XmlSerializer,
 * and writes them back into the same document on Save. The ServicesSettings section is read in the
 * constructor. A school is read on its first GetSchool call and remembered against its XElement,
 * so later edits to the returned object reach Save. FromElement and Replace share one serializer
 * cache keyed by type and element name, and Save serializes each remembered object back over its
 * element before writing the file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace SimsServiceHost.Domain.Data
{
    /// <summary>
    /// Object model over Settings.xml. Only the sections the callers change are modelled;
    /// every other element of the file is kept as it is when the settings are saved.
    /// </summary>
    public class Settings
    {
        private const string SettingsFileName = "Settings.xml";
        // one serializer per type and root: a serializer built with a root attribute is not cached by the runtime and its generated assembly is never unloaded
        private static readonly ConcurrentDictionary<Tuple<Type, string>, XmlSerializer> Serializers = new ConcurrentDictionary<Tuple<Type, string>, XmlSerializer>();
        private readonly string _settingsFilePath;
        private readonly XDocument _document;
        /// <summary>
        /// Keyed by the XElement instance, so each School element yields one SchoolType for the
        /// life of this object. Only schools in this map are written back by Save.
        /// </summary>
        private readonly Dictionary<XElement, SchoolType> _schools = new Dictionary<XElement, SchoolType>();

        public Settings(string settingsFolder)
        {
            _settingsFilePath = Path.Combine(settingsFolder, SettingsFileName);
            // The file must exist and parse here; otherwise XDocument.Load throws and no Settings
            // object is built.
            _document = XDocument.Load(_settingsFilePath);
            // A missing ServicesSettings element leaves ServicesSettings null, and Save then
            // leaves the document without one.
            Root = new SettingsRootType
            {
                ServicesSettings = FromElement<ServicesSettingsType>(_document.Root.Element(SettingsRootType.ServicesSettingsElement))
            };
        }

        public SettingsRootType Root { get; private set; }

        public SchoolType GetSchool(Guid uid)
        {
            var schools = _document.Root.Element("Schools");
            if (schools == null)
            {
                return null;
            }

            // Every School element checked before the match needs a uid attribute that Guid.Parse
            // accepts, since each one is parsed in turn; one that lacks it makes the search throw.
            var schoolElement = schools.Elements("School").FirstOrDefault(x => Guid.Parse((string)x.Attribute("uid")) == uid);
            if (schoolElement == null)
            {
                return null;
            }

            SchoolType school;
            if (!_schools.TryGetValue(schoolElement, out school))
            {
                // uid and name are copied from attributes by hand, while the two child sections
                // are deserialized; each section is null when its element is absent.
                school = new SchoolType
                {
                    uid = (string)schoolElement.Attribute("uid"),
                    name = (string)schoolElement.Attribute("name"),
                    FmsClientForAgora = FromElement<FmsClientForAgoraType>(schoolElement.Element(SchoolType.FmsClientForAgoraElement)),
                    HrpClientForPartner = FromElement<HrpClientForPartnerType>(schoolElement.Element(SchoolType.HrpClientForPartnerElement))
                };
                _schools.Add(schoolElement, school);
            }

            return school;
        }

        public void Save()
        {
            Replace(_document.Root, SettingsRootType.ServicesSettingsElement, Root.ServicesSettings);
            foreach (var school in _schools)
            {
                // Only name and the two sections are written back, and uid stays as it was read.
                // SetAttributeValue with a null name removes the attribute.
                school.Key.SetAttributeValue("name", school.Value.name);
                Replace(school.Key, SchoolType.FmsClientForAgoraElement, school.Value.FmsClientForAgora);
                Replace(school.Key, SchoolType.HrpClientForPartnerElement, school.Value.HrpClientForPartner);
            }

            _document.Save(_settingsFilePath);
        }

        private static T FromElement<T>(XElement element) where T : class
        {
            if (element == null)
            {
                return null;
            }

            using (var reader = element.CreateReader())
            {
                // The element's local name becomes the serializer's root, so the cache entry
                // matches the one Replace uses when it writes the same element back.
                return (T)Serializers.GetOrAdd(Tuple.Create(typeof(T), element.Name.LocalName), key => new XmlSerializer(key.Item1, new XmlRootAttribute(key.Item2))).Deserialize(reader);
            }
        }

        private static void Replace<T>(XElement parent, string name, T value) where T : class
        {
            var existing = parent.Element(name);
            // A null section removes its element, so setting a property to null on the returned
            // object deletes that part of the file on Save.
            if (value == null)
            {
                existing?.Remove();
                return;
            }

            var document = new XDocument();
            using (var writer = document.CreateWriter())
            {
                var namespaces = new XmlSerializerNamespaces();
                // Mapping only the empty prefix stops the serializer from adding xsi and xsd
                // namespace declarations to the written element.
                namespaces.Add(string.Empty, string.Empty);
                Serializers.GetOrAdd(Tuple.Create(typeof(T), name), key => new XmlSerializer(key.Item1, new XmlRootAttribute(key.Item2))).Serialize(writer, value, namespaces);
            }

            // A new section is appended as the parent's last child; an existing one is replaced
            // where it stands among its siblings.
            if (existing == null)
            {
                parent.Add(document.Root);
            }
            else
            {
                existing.ReplaceWith(document.Root);
            }
        }
    }

    public class SettingsRootType
    {
        internal const string ServicesSettingsElement = "ServicesSettings";

        public ServicesSettingsType ServicesSettings { get; set; }
    }

    public class ServicesSettingsType
    {
        public bool RestartRequired { get; set; }
    }

    public class SchoolType
    {
        internal const string FmsClientForAgoraElement = "FmsClientForAgora";
        internal const string HrpClientForPartnerElement = "HrpClientForPartner";

        public string uid { get; set; }

        public string name { get; set; }

        public FmsClientForAgoraType FmsClientForAgora { get; set; }

        public HrpClientForPartnerType HrpClientForPartner { get; set; }
    }

    public class FmsClientForAgoraType
    {
        public string CertificateThumbprint { get; set; }

        /// <summary>
        /// Serialized as an FmsDatabases element that holds one FmsDatabase element per entry.
        /// </summary>
        [XmlArrayItem("FmsDatabase")]
        public List<FmsDatabaseType> FmsDatabases { get; set; }
    }

    public class FmsDatabaseType
    {
        /// <summary>
        /// Written as a uid attribute on FmsDatabase rather than as a child element.
        /// </summary>
        [XmlAttribute]
        public string uid { get; set; }

        public string DatabaseName { get; set; }

        public string ServerName { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }
    }

    public class HrpClientForPartnerType
    {
        public string HrpSchoolIdentifier { get; set; }

        public string CronExpression { get; set; }

        public bool CollectPayrollFromFms { get; set; }

        public string FmsServer { get; set; }

        public string FmsDatabase { get; set; }

        public string FmsUser { get; set; }

        public string FmsPassword { get; set; }

        public bool RunPayrollDataExchange { get; set; }
    }
}
