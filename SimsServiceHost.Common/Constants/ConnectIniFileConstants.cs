/*
 * Names used to read an INI file: the file name, one section, and three keys looked up within that
 * section.
 */
namespace SimsServiceHost.Common.Constants
{
    public static class ConnectIniFileConstants
    {
        public const string FileName = "Connect.INI";
        public const string SimsConnectionSection = "SIMSConnection";
        public const string ServerNameKey = "ServerName";
        public const string DatabaseNameKey = "DatabaseName";
        public const string RedirectKey = "Redirect";
    }
}
