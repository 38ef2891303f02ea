/*
 * Shared strings and limits for the services manager, grouped by the settings area they belong to.
 */
namespace SimsServiceHost.Common.Constants
{
    public static class ServicesManagerConstants
    {
        public static class DatabaseUpdateSettings
        {
            public const string DatabaseUpdateSettingsErrorKey = "DatabaseUpdateSettingsErrorKey";
            public const string DatabaseUpdateSettingsSavedMessage = "Database update settings saved.";
        }

        public static class ProxySettings
        {
            /// <summary>
            /// 65535 is the largest TCP or UDP port number, the highest value a 16-bit port field
            /// can hold.
            /// </summary>
            public const int MaxProxyPort = 65535;
            /// <summary>
            /// Each error key holds the same text as its own constant name, unlike the
            /// sentence-style messages beside it.
            /// </summary>
            public const string ProxySettingsErrorKey = "ProxySettingsErrorKey";
            public const string SimsCloudAccessError = "Could not contact the SIMS Cloud Service. Please verify proxy settings.";
            public const string ProxySettingsSavedMessage = "Proxy Settings saved.";
        }

        public const string SimsServiceHostFullyQualifiedName = "SimsServiceHost";
        public const string FriendlyName = "SIMS Services Manager";

        public const string LogFileName = "servicehost";
    }
}
