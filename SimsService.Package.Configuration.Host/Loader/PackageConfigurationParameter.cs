/*
 * Carries the settings for one package's configuration host and derives the configuration
 * application name and JSON file path from them.
 */
using System.IO;

namespace SimsService.Package.Configuration.Host.Loader
{
    public class PackageConfigurationParameter
    {
        public string PackageName { get; set; }

        public string Uri { get; set; }

        public string PackageLocation { get; set; }

        public string DataStoreLocation { get; set; }

        public string LogPath { get; set; }
        
        public string ConfigurationFileName { get; set; }
        
        /// <summary>
        /// Example: PackageName "Foo" with an empty ConfigurationFileName gives
        /// "Foo.Configuration", while ConfigurationFileName "Bar" gives "Bar.Configuration".
        /// </summary>
        public string ApplicationName => $"{(string.IsNullOrEmpty(ConfigurationFileName) ? PackageName : ConfigurationFileName)}.Configuration";
        
        /// <summary>
        /// With those names the file is DataStoreLocation joined with "Foo.Configuration.json".
        /// </summary>
        public string ConfigLocation => Path.Combine(DataStoreLocation, ApplicationName + ".json");

        public PackageConfigurationParameter()
        {
        }
    }
}
