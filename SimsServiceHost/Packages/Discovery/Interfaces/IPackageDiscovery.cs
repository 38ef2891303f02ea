using SimsServiceHost.Loader.Models;
using SimsServiceHost.Common.Services.Model;
using System.Collections.Generic;

namespace SimsServiceHost.Packages.Discovery.Interfaces
{
    /// <summary>
    /// GetPackagesLicensedToAnySchool returns AvailablePackagesWithSchoolSimsVersionCheck records,
    /// not InstalledPackage entries. Callers of GetInstalledPackage must handle a null result.
    /// </summary>
    internal interface IPackageDiscovery
    {
        /// <summary>
        /// Gets the installed packages.
        /// </summary>
        /// <returns>A collection of the installed packages</returns>
        IEnumerable<InstalledPackage> GetInstalledPackages();

        /// <summary>
        /// Gets the installed package.
        /// </summary>
        /// <param name="fullyQualifiedName">Name of the fully qualified.</param>
        /// <returns>A collection of the installed packages or null if the package is not installed</returns>
        InstalledPackage GetInstalledPackage(string fullyQualifiedName);

        /// <summary>
        /// Gets the installed packages.
        /// </summary>
        /// <returns>A collection of the installed packages</returns>
        IEnumerable<AvailablePackagesWithSchoolSimsVersionCheck> GetPackagesLicensedToAnySchool();
    }
}
