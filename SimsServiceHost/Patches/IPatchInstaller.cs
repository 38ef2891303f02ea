using SimsServiceHost.Enums;
using SimsServiceHost.Loader.Models;

namespace SimsServiceHost.Patches
{
    /// <summary>
    /// Allows an installer to process a Patch based SubService
    /// </summary>
    internal interface IPatchInstaller
    {
        /// <summary>
        /// Returns Success, PartialSuccess, Failure or Invalid for the prerequisites found at
        /// packagePath.
        /// </summary>
        PrerequisitesInstallationStatus InstallPrerequisites(string packagePath);

        /// <summary>
        /// Verifies the package installer
        /// </summary>
        /// <param name="package">Required value: Package.</param>
        PrerequisitesInstallationStatus VerifyPrerequisites(InstalledPackage package);
    }
}
