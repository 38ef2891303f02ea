using SimsServiceHost.Loader.Models;
using SimsServiceHost.Model;
using SimsServiceHost.Common.Services.Model;
using System.Collections.Generic;

namespace SimsServiceHost.Packages.Managment.Interfaces
{
    /// <summary>
    ///     Interface over management of service packages
    /// </summary>
    public interface IPackageManager
    {
        /// <summary>
        /// Gets the packages that are licensed to any school.
        /// </summary>
        /// <param name="currentlyInstalledServices">The currently installed services.</param>
        /// <returns>The packages licensed a school whoch are not currently installed.</returns>
        IEnumerable<AvailablePackagesWithSchoolSimsVersionCheck> GetPackagesLicensedToAnySchool(IEnumerable<InstalledPackage> currentlyInstalledServices);

        /// <summary>
        /// Gets server index.
        /// </summary>
        /// <param name="useCachedCopyIfAvailable">some flag</param>
        /// <returns>The serverIndex required from the JSON file.</returns>
        ServerIndex GetServerIndex(bool useCachedCopyIfAvailable);

        /// <summary>
        /// gets if the Json file was found and read successfully.
        /// </summary>
        /// <returns>bool</returns>
        bool HasReadJsonFileSuccessfully();
    }
}
