// Stand-in for a school's SQL Server (see README, "Stand-ins"): the logins and databases the
// stand-in serves, loaded from and saved to its XML data file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace SqlServerStandIn
{
    internal sealed class ServerData
    {
        private readonly string _path;

        private ServerData(string path)
        {
            _path = path;
            Logins = new List<SqlLogin>();
            Databases = new List<SqlDatabase>();
        }

        public List<SqlLogin> Logins { get; private set; }

        public List<SqlDatabase> Databases { get; private set; }

        public static ServerData Load(string path)
        {
            var data = new ServerData(path);
            var root = XDocument.Load(path).Root;

            foreach (var login in root.Elements("Login"))
            {
                data.Logins.Add(new SqlLogin
                {
                    Name = (string)login.Attribute("name"),
                    Password = (string)login.Attribute("password"),
                    Sysadmin = (bool?)login.Attribute("sysadmin") ?? false,
                    Windows = (bool?)login.Attribute("windows") ?? false
                });
            }

            foreach (var database in root.Elements("Database"))
            {
                var db = new SqlDatabase { Name = (string)database.Attribute("name"), Owner = (string)database.Attribute("owner") ?? "sa" };
                db.Users.AddRange(database.Elements("User").Select(u => new SqlUser { Name = (string)u.Attribute("name"), Login = (string)u.Attribute("login") }));
                db.Roles.AddRange(database.Elements("Role").Select(r => new SqlRole { Name = (string)r.Attribute("name"), Members = r.Elements("Member").Select(m => (string)m.Attribute("name")).ToList() }));
                db.Procedures.AddRange(database.Elements("Procedure").Select(p => new SqlProcedure { Name = (string)p.Attribute("name"), Body = p.Value }));

                foreach (var table in database.Elements("Table"))
                {
                    var t = new SqlTable { Name = (string)table.Attribute("name") };
                    t.Columns.AddRange(table.Elements("Column").Select(c => new SqlColumn { Name = (string)c.Attribute("name"), Type = (string)c.Attribute("type") ?? "nvarchar" }));
                    foreach (var row in table.Elements("Row"))
                    {
                        t.Rows.Add(t.Columns.Select(c => Parse(c.Type, (string)row.Attribute(c.Name))).ToArray());
                    }

                    db.Tables.Add(t);
                }

                data.Databases.Add(db);
            }

            return data;
        }

        public void Save()
        {
            var root = new XElement("SqlServer",
                Logins.Select(l => new XElement("Login",
                    new XAttribute("name", l.Name),
                    l.Password == null ? null : new XAttribute("password", l.Password),
                    l.Sysadmin ? new XAttribute("sysadmin", "true") : null,
                    l.Windows ? new XAttribute("windows", "true") : null)),
                Databases.Select(d => new XElement("Database",
                    new XAttribute("name", d.Name),
                    new XAttribute("owner", d.Owner),
                    d.Users.Select(u => new XElement("User", new XAttribute("name", u.Name), new XAttribute("login", u.Login))),
                    d.Roles.Select(r => new XElement("Role", new XAttribute("name", r.Name), r.Members.Select(m => new XElement("Member", new XAttribute("name", m))))),
                    d.Procedures.Select(p => new XElement("Procedure", new XAttribute("name", p.Name), new XCData(p.Body))),
                    d.Tables.Select(t => new XElement("Table",
                        new XAttribute("name", t.Name),
                        t.Columns.Select(c => new XElement("Column", new XAttribute("name", c.Name), new XAttribute("type", c.Type))),
                        t.Rows.Select(r => new XElement("Row", t.Columns.Select((c, i) => r[i] == null ? null : new XAttribute(c.Name, Format(r[i]))))))))));
            new XDocument(root).Save(_path);
        }

        public SqlLogin FindLogin(string name)
        {
            return Logins.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public SqlDatabase FindDatabase(string name)
        {
            return Databases.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public static object Parse(string type, string text)
        {
            if (text == null)
            {
                return null;
            }

            switch (type.ToLowerInvariant())
            {
                case "int":
                    return int.Parse(text, CultureInfo.InvariantCulture);
                case "bigint":
                    return long.Parse(text, CultureInfo.InvariantCulture);
                case "bit":
                    return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
                default:
                    return text;
            }
        }

        private static string Format(object value)
        {
            return value is bool ? ((bool)value ? "1" : "0") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    internal sealed class SqlLogin
    {
        public string Name { get; set; }

        public string Password { get; set; }

        public bool Sysadmin { get; set; }

        public bool Windows { get; set; }
    }

    internal sealed class SqlDatabase
    {
        public SqlDatabase()
        {
            Users = new List<SqlUser>();
            Roles = new List<SqlRole>();
            Procedures = new List<SqlProcedure>();
            Tables = new List<SqlTable>();
        }

        public string Name { get; set; }

        public string Owner { get; set; }

        public List<SqlUser> Users { get; private set; }

        public List<SqlRole> Roles { get; private set; }

        public List<SqlProcedure> Procedures { get; private set; }

        public List<SqlTable> Tables { get; private set; }

        public SqlUser FindUserForLogin(string login)
        {
            return Users.FirstOrDefault(u => string.Equals(u.Login, login, StringComparison.OrdinalIgnoreCase));
        }

        public SqlUser FindUser(string name)
        {
            return Users.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public SqlRole FindRole(string name)
        {
            return Roles.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    internal sealed class SqlUser
    {
        public string Name { get; set; }

        public string Login { get; set; }
    }

    internal sealed class SqlRole
    {
        public string Name { get; set; }

        public List<string> Members { get; set; }
    }

    internal sealed class SqlProcedure
    {
        public string Name { get; set; }

        public string Body { get; set; }
    }

    internal sealed class SqlTable
    {
        public SqlTable()
        {
            Columns = new List<SqlColumn>();
            Rows = new List<object[]>();
        }

        public string Name { get; set; }

        public List<SqlColumn> Columns { get; private set; }

        public List<object[]> Rows { get; private set; }
    }

    internal sealed class SqlColumn
    {
        public string Name { get; set; }

        public string Type { get; set; }
    }
}
