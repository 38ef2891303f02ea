/*
 * Central paths and names used by the custom actions. The install folder is read from the registry
 * each time it is used, while the data store paths are built under the machine-wide common
 * application data folder.
 */
using System;
using Environment = System.Environment;

namespace SimsServiceHost.Installers.CustomAction 
{
    public class Constants
    {

        public const string SettingsXml = "Settings.xml";
        public const string ConfigurationFileExtension = "*.Configuration.json";
        public const string PackagesHostservice = "\\Packages\\HostService";
        public const string PackagesService = "Packages\\Services";

        public static readonly string DefaultDataStore = $"{Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)}\\SIMS\\SIMS Services Manager";

        public static readonly string SelfUpdatePath = $"{DefaultDataStore}\\Packages\\HostService";

        /// <summary>
        /// This is re-read on every access. It tries the 64-bit registry view first and falls back
        /// to the 32-bit view, so it is null only when neither view holds a string InstalledTo
        /// value.
        /// </summary>
        public static string InstallLocation => ReadRegistry(Microsoft.Win32.RegistryView.Registry64,"InstalledTo") ?? ReadRegistry(Microsoft.Win32.RegistryView.Registry32, "InstalledTo") ;

        /// <summary>
        /// Returns null when the SIMSServicesManager key is missing under HKLM or when the value is
        /// not a string.
        /// </summary>
        private static string ReadRegistry(Microsoft.Win32.RegistryView registryView, string key)
        {

             using (var hive = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, registryView))
            using (var subKey = hive.OpenSubKey(@"SOFTWARE\SIMS\SIMSServicesManager"))
                return subKey != null ? subKey.GetValue(key) as string : null;
        }


        public static string PreInstalledFolderPath(string installLocation)
        {
             return System.IO.Path.Combine(installLocation,"SimsServiceHost"); 
        }
    }
}
