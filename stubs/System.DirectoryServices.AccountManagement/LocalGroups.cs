// Stand-in for System.DirectoryServices.AccountManagement (absent in Mono), for the machine's
// local groups only: the members SSMInstallUpgradeApp calls (PrincipalContext, GroupPrincipal.FindByIdentity,
// Members, Save). The groups are kept in groups.txt (one line each: name, SID, member SIDs
// comma-separated) in the folder named by LOCAL_GROUPS_FOLDER (default
// <CommonApplicationData>/LocalGroups); a new file holds the built-in Administrators and Users.
// A well-known account with no object of its own (NT AUTHORITY\NETWORK SERVICE, Everyone) is found
// by its SID as AccountManagement finds it: as a GroupPrincipal with no members, which a group can take.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine,
        Domain,
        ApplicationDirectory
    }

    public enum IdentityType
    {
        SamAccountName,
        Name,
        UserPrincipalName,
        DistinguishedName,
        Sid,
        Guid
    }

    public class PrincipalContext : IDisposable
    {
        /// <summary>
        /// Any context other than Machine throws here. The library instead connects to the domain
        /// or directory, and throws PrincipalServerDownException only when none answers.
        /// </summary>
        public PrincipalContext(ContextType contextType)
        {
            if (contextType != ContextType.Machine)
                throw new PrincipalServerDownException("Only the local machine's groups are available.");
            ContextType = contextType;
        }

        public ContextType ContextType { get; }

        internal static string GroupsFile
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("LOCAL_GROUPS_FOLDER");
                if (string.IsNullOrEmpty(folder))
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LocalGroups");
                Directory.CreateDirectory(folder);
                var file = Path.Combine(folder, "groups.txt");
                if (!File.Exists(file))
                    File.WriteAllLines(file, new[] { "Administrators\tS-1-5-32-544\t", "Users\tS-1-5-32-545\t" });
                return file;
            }
        }

        public void Dispose()
        {
        }
    }

    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message) : base(message)
        {
        }
    }

    public class Principal
    {
        internal Principal(string name, string sid)
        {
            Name = name;
            Sid = sid;
        }

        public string Name { get; }

        public string Sid { get; }

        public override bool Equals(object obj)
        {
            return obj is Principal other && string.Equals(Sid, other.Sid, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return Sid.ToUpperInvariant().GetHashCode();
        }
    }

    public class GroupPrincipal : Principal
    {
        private GroupPrincipal(string name, string sid, IEnumerable<string> memberSids) : base(name, sid)
        {
            // Every member becomes a plain Principal whose Name is its SID, where the library
            // returns user or group principals that carry their account names.
            Members = new PrincipalCollection(memberSids.Select(m => new Principal(m, m)));
        }

        public PrincipalCollection Members { get; }

        /// <summary>
        /// Only the name or SID column is matched and the context is ignored. The library also
        /// tries other identity forms and rejects a null context.
        /// </summary>
        public static GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            return Find(g => g[0].Equals(identityValue, StringComparison.OrdinalIgnoreCase) || g[1].Equals(identityValue, StringComparison.OrdinalIgnoreCase));
        }

        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            var field = identityType == IdentityType.Sid ? 1 : 0;
            return Find(g => g[field].Equals(identityValue, StringComparison.OrdinalIgnoreCase))
                   ?? (identityType == IdentityType.Sid && IsWellKnownAccount(identityValue) ? new GroupPrincipal(identityValue, identityValue, new string[0]) : null);
        }

        // Not a machine or domain account (S-1-5-21-...) nor a built-in group (S-1-5-32-...), which the store holds.
        private static bool IsWellKnownAccount(string sid)
        {
            var parts = sid.Split('-');
            return parts.Length > 3 && parts[0].Equals("S", StringComparison.OrdinalIgnoreCase) && (parts[2] != "5" || (parts[3] != "21" && parts[3] != "32"));
        }

        public void Save()
        {
            var lines = File.ReadAllLines(PrincipalContext.GroupsFile)
                .Select(l => l.Split('\t')[1].Equals(Sid, StringComparison.OrdinalIgnoreCase)
                    ? $"{Name}\t{Sid}\t{string.Join(",", Members.Select(m => m.Sid))}"
                    : l);
            File.WriteAllLines(PrincipalContext.GroupsFile, lines.ToArray());
        }

        private static GroupPrincipal Find(Func<string[], bool> match)
        {
            var group = File.ReadAllLines(PrincipalContext.GroupsFile).Select(l => l.Split('\t')).FirstOrDefault(match);
            return group == null ? null : new GroupPrincipal(group[0], group[1], group[2].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
        }
    }

    public class PrincipalCollection : IEnumerable<Principal>
    {
        private readonly List<Principal> _members;

        internal PrincipalCollection(IEnumerable<Principal> members)
        {
            _members = members.ToList();
        }

        public void Add(Principal principal)
        {
            if (principal == null)
                throw new ArgumentNullException(nameof(principal));
            // A member that is already present is skipped silently, where the library throws
            // PrincipalExistsException.
            if (!_members.Contains(principal))
                _members.Add(principal);
        }

        public IEnumerator<Principal> GetEnumerator()
        {
            return _members.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
