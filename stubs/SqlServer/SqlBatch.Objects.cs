// Stand-in for a school's SQL Server (see README, "Stand-ins"): tables, catalogue views, role checks
// and security procedures, computed from (and recorded in) the logins and databases of the data file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace SqlServerStandIn
{
    internal sealed partial class SqlBatch
    {
        private const int FirstUserId = 5;
        private const int FirstRoleId = 16384;

        private string Normalise(string name)
        {
            var parts = name.ToLowerInvariant().Split('.').Where(p => p.Length > 0).ToList();
            if (parts.Count > 1 && (parts[0] == "master" || string.Equals(parts[0], ServerData.NameOf(_session.Database), StringComparison.OrdinalIgnoreCase)))
            {
                parts.RemoveAt(0);
            }

            if (parts.Count > 1 && parts[0] == "dbo")
            {
                parts.RemoveAt(0);
            }

            return string.Join(".", parts);
        }

        private Relation ReadTable(string name, string alias)
        {
            var database = _session.Database;
            var users = database.Elements("User").ToList();
            var roles = database.Elements("Role").ToList();
            switch (Normalise(name))
            {
                case "syslogins":
                case "sys.syslogins":
                    return Relation.Of(alias, new[] { "sid", "name", "sysadmin" }, _session.Data.Root.Elements("Login").Select(l => new object[] { Sid(ServerData.NameOf(l)), ServerData.NameOf(l), ServerData.Flag(l, "sysadmin") ? 1 : 0 }));
                case "sysusers":
                case "sys.sysusers":
                    return Relation.Of(alias, new[] { "uid", "name", "sid" }, Principals(database, users, roles).Select(p => new[] { p[0], p[1], p[2] }));
                case "sys.database_principals":
                    return Relation.Of(alias, new[] { "principal_id", "name", "sid", "type" }, Principals(database, users, roles));
                case "sys.database_role_members":
                    return Relation.Of(alias, new[] { "role_principal_id", "member_principal_id" }, roles.SelectMany((r, i) => r.Elements("Member")
                        .Select(m => users.FindIndex(u => string.Equals(ServerData.NameOf(u), ServerData.NameOf(m), StringComparison.OrdinalIgnoreCase)))
                        .Where(u => u >= 0)
                        .Select(u => new object[] { FirstRoleId + i, FirstUserId + u })));
            }

            var table = FindTable(name);
            var columns = table.Elements("Column").ToList();
            return Relation.Of(alias, columns.Select(ServerData.NameOf).ToList(), table.Elements("Row")
                .Select(r => columns.Select(c => ServerData.Parse((string)c.Attribute("type"), (string)r.Attribute(ServerData.NameOf(c)))).ToArray()));
        }

        /// <summary>
        /// Lists only dbo, the data file's users and its roles, with ids taken from their position;
        /// SQL Server also lists guest, sys, INFORMATION_SCHEMA and the fixed roles.
        /// </summary>
        private static IEnumerable<object[]> Principals(XElement database, List<XElement> users, List<XElement> roles)
        {
            yield return new object[] { 1, "dbo", Sid((string)database.Attribute("owner") ?? "sa"), "S" };
            for (var i = 0; i < users.Count; i++)
            {
                yield return new object[] { FirstUserId + i, ServerData.NameOf(users[i]), Sid((string)users[i].Attribute("login")), "S" };
            }

            for (var i = 0; i < roles.Count; i++)
            {
                yield return new object[] { FirstRoleId + i, ServerData.NameOf(roles[i]), null, "R" };
            }
        }

        private static string Sid(string login)
        {
            // A sid here is a hex string built from the lowercased login name, whereas SQL Server
            // stores sid as a varbinary set when the login is created.
            return login == null ? null : "0x" + string.Concat(login.ToLowerInvariant().Select(c => ((int)c).ToString("X4", CultureInfo.InvariantCulture)));
        }

        private XElement FindTable(string name)
        {
            var table = _session.Database.Elements("Table").FirstOrDefault(t => Normalise(ServerData.NameOf(t)) == Normalise(name));
            if (table == null)
            {
                throw new SqlError(208, 16, "Invalid object name '" + name + "'.");
            }

            return table;
        }

        /// <summary>
        /// Only direct Member entries count, and an unknown principal gives 0; SQL Server also
        /// counts membership through nested roles and returns NULL for a principal it cannot find.
        /// </summary>
        private object IsRoleMember(string roleName, string principal)
        {
            var role = ServerData.Find(_session.Database, "Role", roleName);
            if (role == null)
            {
                return null;
            }

            var user = ServerData.Find(_session.Database, "User", ServerData.NameOf(_session.Login), "login");
            principal = principal ?? (user == null ? "dbo" : ServerData.NameOf(user));
            return ServerData.Find(role, "Member", principal) == null ? 0 : 1;
        }

        private void CallProcedure(string name, List<object> arguments)
        {
            var database = _session.Database;
            var argument = new Func<int, string>(i => i < arguments.Count ? Convert.ToString(arguments[i], CultureInfo.InvariantCulture) : null);
            var system = Normalise(name);
            // Every sp_ call needs a sysadmin login here, while SQL Server also lets database
            // roles such as db_owner run sp_grantdbaccess and sp_addrolemember.
            if (system.StartsWith("sp_", StringComparison.Ordinal) && !ServerData.Flag(_session.Login, "sysadmin"))
            {
                throw new SqlError(15247, 16, "User does not have permission to perform this action.");
            }

            switch (system)
            {
                case "sp_grantlogin":
                    if (ServerData.Find(_session.Data.Root, "Login", argument(0)) == null)
                    {
                        _session.Data.Root.Add(new XElement("Login", new XAttribute("name", argument(0)), new XAttribute("windows", "true")));
                        _session.Changed = true;
                    }

                    return;
                case "sp_grantdbaccess":
                    {
                        var login = ServerData.Find(_session.Data.Root, "Login", argument(0));
                        if (login == null)
                        {
                            throw new SqlError(15007, 16, "'" + argument(0) + "' is not a valid login or you do not have permission.");
                        }

                        var userName = argument(1) ?? ServerData.NameOf(login);
                        if (ServerData.Find(database, "User", userName) != null || ServerData.Find(database, "Role", userName) != null)
                        {
                            throw new SqlError(15023, 16, "User, group, or role '" + userName + "' already exists in the current database.");
                        }

                        database.Add(new XElement("User", new XAttribute("name", userName), new XAttribute("login", ServerData.NameOf(login))));
                        _session.Changed = true;
                        return;
                    }

                case "sp_addrolemember":
                    {
                        var role = ServerData.Find(database, "Role", argument(0));
                        if (role == null)
                        {
                            throw new SqlError(15151, 16, "Cannot alter the role '" + argument(0) + "', because it does not exist or you do not have permission.");
                        }

                        if (ServerData.Find(database, "User", argument(1)) == null)
                        {
                            throw new SqlError(15410, 11, "User or role '" + argument(1) + "' does not exist in this database.");
                        }

                        if (ServerData.Find(role, "Member", argument(1)) == null)
                        {
                            role.Add(new XElement("Member", new XAttribute("name", argument(1))));
                            _session.Changed = true;
                        }

                        return;
                    }
            }

            var procedure = database.Elements("Procedure").FirstOrDefault(p => Normalise(ServerData.NameOf(p)) == system);
            if (procedure == null)
            {
                throw new SqlError(2812, 16, "Could not find stored procedure '" + name + "'.");
            }

            // The procedure text runs with no parameters, so EXEC arguments are dropped, unlike
            // SQL Server, which binds them to the procedure's parameters.
            Execute(_session, procedure.Value, null, _results);
        }
    }
}
