/*
 * XML names for the FmsClientForAgora settings: the setting name, a certificate thumbprint
 * element, and under FmsDatabases the root and FmsDatabase element names, a uid attribute, and
 * database, server and credential element names.
 */
namespace SimsServiceHost.Services.Packages.AgoraFmsClient
{
    public static class FmsClientForAgoraXmlConstants
    {
        public static class Elements
        {
            public const string AdditionalSettingName = "FmsClientForAgora";
            public const string CertificateThumbprint = "CertificateThumbprint";
            public static class FmsDatabases
            {
                public const string Root = "FmsDatabases";
                public const string FmsDatabaseElement = "FmsDatabase";
                public const string UidAttribute = "uid";
                public const string DatabaseName = "DatabaseName";
                /// <summary>
                /// The constant is called Server but its text is ServerName, so searching the XML
                /// for the identifier finds nothing.
                /// </summary>
                public const string Server = "ServerName";
                public const string Username = "Username";
                public const string Password = "Password";
            }
        }
    }
}
