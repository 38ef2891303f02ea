/*
 * String constants naming the package manifest file, the configuration folder and the package type
 * names; the nested PackageTypes class groups the type names apart from the two path-related
 * names.
 */
using System.Diagnostics.CodeAnalysis;

namespace SimsServiceHost
{
    internal static class ManifestConstants
    {
        internal const string Filename = "manifest.subservice";
        internal const string ConfigurationFolderName = "SimsServiceConfiguration";

        /// <summary>
        /// Each constant's string value equals its own identifier.
        /// </summary>
        internal static class PackageTypes
        {
            [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "service", Justification = "This is defined in the schema and therefore cannot be changed.")]
            public const string Service = "Service";

            public const string SimsService = "SimsService";
            public const string Tool = "Tool";
            public const string HostService = "HostService";
        }
    }
}
