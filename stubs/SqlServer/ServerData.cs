// Stand-in for a school's SQL Server (see README, "Stand-ins"): the logins and databases it serves,
// kept as the XML of its data file (Login, Database with User, Role, Procedure and Table elements),
// which it saves back after a change.
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace SqlServerStandIn
{
    internal sealed class ServerData
    {
        private readonly string _path;

        public ServerData(string path)
        {
            _path = path;
            Root = XDocument.Load(path).Root;
        }

        public XElement Root { get; private set; }

        public void Save()
        {
            Root.Document.Save(_path);
        }

        public static XElement Find(XElement parent, string element, string name, string attribute = "name")
        {
            return parent.Elements(element).FirstOrDefault(e => string.Equals((string)e.Attribute(attribute), name, StringComparison.OrdinalIgnoreCase));
        }

        public static string NameOf(XElement element)
        {
            return (string)element.Attribute("name");
        }

        public static bool Flag(XElement element, string attribute)
        {
            return (bool?)element.Attribute(attribute) ?? false;
        }

        public static object Parse(string type, string text)
        {
            if (text == null)
            {
                return null;
            }

            switch (type)
            {
                case "int":
                    return int.Parse(text, CultureInfo.InvariantCulture);
                case "bit":
                    return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
                default:
                    return text;
            }
        }
    }
}
