/*
 * Holds the metadata read for a package, such as its name, version, update location, startup
 * behaviour, configuration pages and required patches.
 */
using System.Collections.Generic;

namespace SimsServiceHost.Loader.Models
{
    public class PackageManifest
    {
        public string FullyQualifiedName { get; set; }
        /// <summary>
        /// Joins the name and the string form of Version with a dot. The name Foo and a version
        /// that prints as 1.2 give Foo.1.2.
        /// </summary>
        public string FullyQualifiedVersionedName => $"{FullyQualifiedName}.{Version}";
        public Common.Version Version { get; set; }
        public string UpdateUrl { get; set; }
        public bool RestartOnError { get; set; }
        public string Type { get; set; }
        public int StartupWindowMs { get; set; }
        public string FriendlyName { get; set; }
        public string ConfigurationPageForSchool { get; set; }
        public string MultiviewConfiguration { get; set; }
        public string ConfigurationFileName { get; set; }
        public bool IsSingleConfiguration { get; set; }
        public List<int> RequiredPatches { get; set; }
    }
}
