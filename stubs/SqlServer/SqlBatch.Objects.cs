// Stand-in for a school's SQL Server (see README, "Stand-ins"): the catalogue views, role checks
// and security procedures, computed from (and recorded in) the logins and databases of the data file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SqlServerStandIn
{
    internal sealed partial class SqlBatch
    {
        private const int FirstUserId = 5;
        private const int FirstRoleId = 16384;

        private static string Normalise(string name, SqlDatabase database)
        {
            var parts = name.ToLowerInvariant().Split('.').Where(p => p.Length > 0).ToList();
            if (parts.Count > 1 && (parts[0] == "master" || string.Equals(parts[0], database.Name, StringComparison.OrdinalIgnoreCase)))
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
            var logins = _session.Data.Logins;
            switch (Normalise(name, database))
            {
                case "syslogins":
                case "sys.syslogins":
                    return Relation.Of(alias, new[] { "sid", "name", "sysadmin" }, logins.Select(l => new object[] { Sid(l.Name), l.Name, l.Sysadmin ? 1 : 0 }));
                case "sysusers":
                case "sys.sysusers":
                    return Relation.Of(alias, new[] { "uid", "name", "sid" }, Principals(database).Select(p => new[] { p[0], p[1], p[2] }));
                case "sys.database_principals":
                    return Relation.Of(alias, new[] { "principal_id", "name", "sid", "type" }, Principals(database));
                case "sys.database_role_members":
                    return Relation.Of(alias, new[] { "role_principal_id", "member_principal_id" }, database.Roles.SelectMany((r, i) => r.Members
                        .Select(m => database.Users.FindIndex(u => string.Equals(u.Name, m, StringComparison.OrdinalIgnoreCase)))
                        .Where(u => u >= 0)
                        .Select(u => new object[] { FirstRoleId + i, FirstUserId + u })));
            }

            var table = FindTable(name);
            return Relation.Of(alias, table.Columns.Select(c => c.Name).ToList(), table.Rows);
        }

        private static IEnumerable<object[]> Principals(SqlDatabase database)
        {
            yield return new object[] { 1, "dbo", Sid(database.Owner), "S" };
            for (var i = 0; i < database.Users.Count; i++)
            {
                yield return new object[] { FirstUserId + i, database.Users[i].Name, Sid(database.Users[i].Login), "S" };
            }

            for (var i = 0; i < database.Roles.Count; i++)
            {
                yield return new object[] { FirstRoleId + i, database.Roles[i].Name, null, "R" };
            }
        }

        private static string Sid(string login)
        {
            return login == null ? null : "0x" + string.Concat(login.ToLowerInvariant().Select(c => ((int)c).ToString("X4", CultureInfo.InvariantCulture)));
        }

        private SqlTable FindTable(string name)
        {
            var normalised = Normalise(name, _session.Database);
            var table = _session.Database.Tables.FirstOrDefault(t => Normalise(t.Name, _session.Database) == normalised);
            if (table == null)
            {
                throw new SqlError(208, 16, "Invalid object name '" + name + "'.");
            }

            return table;
        }

        private object IsRoleMember(string roleName, string principal)
        {
            var database = _session.Database;
            var role = database.FindRole(roleName);
            if (role == null)
            {
                return null;
            }

            if (principal == null)
            {
                var user = database.FindUserForLogin(_session.Login.Name);
                principal = user == null ? "dbo" : user.Name;
            }

            return role.Members.Any(m => string.Equals(m, principal, StringComparison.OrdinalIgnoreCase)) ? 1 : 0;
        }

        private void CallProcedure(string name, List<object> arguments)
        {
            var database = _session.Database;
            var argument = new Func<int, string>(i => i < arguments.Count ? Convert.ToString(arguments[i], CultureInfo.InvariantCulture) : null);
            switch (Normalise(name, database))
            {
                case "sp_grantlogin":
                    RequireSysadmin();
                    if (_session.Data.FindLogin(argument(0)) == null)
                    {
                        _session.Data.Logins.Add(new SqlLogin { Name = argument(0), Windows = true });
                        _session.Changed = true;
                    }

                    return;
                case "sp_grantdbaccess":
                    {
                        RequireSysadmin();
                        var login = _session.Data.FindLogin(argument(0));
                        if (login == null)
                        {
                            throw new SqlError(15007, 16, "'" + argument(0) + "' is not a valid login or you do not have permission.");
                        }

                        var userName = argument(1) ?? login.Name;
                        if (database.FindUser(userName) != null || database.FindRole(userName) != null)
                        {
                            throw new SqlError(15023, 16, "User, group, or role '" + userName + "' already exists in the current database.");
                        }

                        database.Users.Add(new SqlUser { Name = userName, Login = login.Name });
                        _session.Changed = true;
                        return;
                    }

                case "sp_addrolemember":
                    {
                        RequireSysadmin();
                        var role = database.FindRole(argument(0));
                        if (role == null)
                        {
                            throw new SqlError(15151, 16, "Cannot alter the role '" + argument(0) + "', because it does not exist or you do not have permission.");
                        }

                        var user = database.FindUser(argument(1));
                        if (user == null)
                        {
                            throw new SqlError(15410, 11, "User or role '" + argument(1) + "' does not exist in this database.");
                        }

                        if (!role.Members.Contains(user.Name, StringComparer.OrdinalIgnoreCase))
                        {
                            role.Members.Add(user.Name);
                            _session.Changed = true;
                        }

                        return;
                    }
            }

            var procedure = database.Procedures.FirstOrDefault(p => Normalise(p.Name, database) == Normalise(name, database));
            if (procedure == null)
            {
                throw new SqlError(2812, 16, "Could not find stored procedure '" + name + "'.");
            }

            Execute(_session, procedure.Body, null, _results);
        }

        private void RequireSysadmin()
        {
            if (!_session.Login.Sysadmin)
            {
                throw new SqlError(15247, 16, "User does not have permission to perform this action.");
            }
        }
    }
}
