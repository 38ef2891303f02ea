using SimsServiceHost.Enums;
using SimsServiceHost.Common;

namespace SimsServiceHost.Packages.Unpackers.Interfaces
{
    /// <summary>
    ///     Interface which represents a mechanism for unpacking a package
    /// </summary>
    internal interface IPackageUnpacker
    {
        /// <summary>
        ///     Unpacks the specified fully qualified name.
        /// </summary>
        /// <param name="fullyQualifiedName">Name of the fully qualified.</param>
        /// <param name="version">Version to unpack</param>
        /// <param name="packagePath">Path of package being unpacked</param>
        void Unpack(string fullyQualifiedName, Version version, string packagePath);

        /// <summary>
        /// Install prerequisites for package.
        /// </summary>
        /// <param name="versionQualifiedName">name and version.</param>
        /// <param name="packagePath">the package path.</param>
        /// <returns>status of installation.</returns>
        PrerequisitesInstallationStatus InstallPrerequisites(string versionQualifiedName, string packagePath);
    }
}
