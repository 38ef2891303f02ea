using System.Collections.Generic;
using SimsServiceHost.Common;

namespace SimsServiceHost.Packages.Models
{
    /// <summary>
    /// Describes one package and the range of host versions it supports. Patches starts as null,
    /// not an empty list, until something assigns it.
    /// </summary>
    public class PackageInfo
    {
        /// <summary>
        /// The fully qualified name of the service.
        /// </summary>
        public string FullyQualifiedName { get; set; }

        /// <summary>
        /// the normal named for this package
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The version of the service
        /// </summary>
        public Version Version { get; set; }

        /// <summary>
        /// The minimum sims version this service will work with
        /// </summary>
        public Version MinimumSimsVersion { get; set; }

        /// <summary>
        /// The max sims version this service will work with
        /// </summary>
        public Version MaximumSimsVersion { get; set; }

        /// <summary>
        /// the type of this package
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Forces the package to install, ignoring those currently installed 
        /// </summary>
        public bool ForceInstall { get; set; }

        /// <summary>
        /// Forces the package to update, ignoring those currently installed 
        /// </summary>
        public bool ForceUpdate { get; set; }

        /// <summary>
        /// List of patch IDs needed after installation
        /// </summary>
        public List<int> Patches { get; set; }
    }
}
