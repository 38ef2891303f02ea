/*
 * Element and attribute names for the settings XML document, nested to mirror where each name
 * appears in it. XML names are case-sensitive, so each string must match the document and its
 * schema exactly.
 */
namespace SimsServiceHost.Common.Constants
{
    public static class SettingsXmlConstants
    {
        public static class DatabaseUpdate
        {
            public const string Root = "DatabaseUpdateSettings";
            public const string Username = "UserName";
            public const string Password = "Password";
        }

        public static class PackageAutoInstallAndUpdate
        {
            public const string Root = "PackageAutoInstallAndUpdate";
            public const string AutoUpdate = "AutoUpdate";
            public const string AutoInstall = "AutoInstall";
            public const string UpdatesAtHour = "UpdatesAtHour";
            public const string UpdatesAtMinute = "UpdatesAtMinute";
        }

        public static class Proxy
        {
            public const string Root = "ProxySettings";
            public const string Server = "ServerName";
            public const string Port = "Port";
            public const string Username = "UserName";
            public const string Password = "Password";
        }

        /// <summary>
        /// School entries are School elements under a Schools element, and Uid, Name and Enabled
        /// are the lowercase names carried on each entry.
        /// </summary>
        public static class Schools
        {
            public const string Root = "Schools";
            public const string SchoolElement = "School";
            public const string Uid = "uid";
            public const string Name = "name";
            public const string Enabled = "enabled";

            /// <summary>
            /// Holds the same strings as the top-level DatabaseUpdate group, for a copy of those
            /// settings nested under a school.
            /// </summary>
            public static class DatabaseUpdate
            {
                public const string Root = "DatabaseUpdateSettings";
                public const string Username = "UserName";
                public const string Password = "Password";
            }

            public static class SimsDatabase
            {
                public const string SimsDbRoot = "SIMSDatabase";
                public const string SimsDbUid = "uid";
                public const string Server = "ServerName";
                public const string Database = "DatabaseName";
                /// <summary>
                /// Spelled Username here but UserName in the other groups, and the two spellings
                /// are different XML names.
                /// </summary>
                public const string Username = "Username";
                public const string Password = "Password";
            }
        }

        public static class Services
        {
            public const string Root = "ServicesSettings";
            public const string RestartRequired = "RestartRequired";
        }

        /// <summary>
        /// Written as a dotted name, not as a file-system path.
        /// </summary>
        public const string XsdPath = "SimsServiceHost.Resources.Settings.xsd";
        /// <summary>
        /// Expected name of the root element; DatabaseUpdateProvider looks for its group directly
        /// under the document root.
        /// </summary>
        public const string RootName = "SIMSServicesManagerSettingsRoot";
        public const string CertificateThumbprintElementName = "CertificateThumbprint";
    }
}
