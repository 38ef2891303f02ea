/*
 * Loads the auto install and update settings and saves them, reporting the save outcome as a
 * ValidationResult.
 */
using SimsServiceHost.Common.Models;

namespace SimsServiceHost.Packages.Managment.Interfaces
{
    internal interface IPackageAutoInstallAndUpdateProvider
    {
        PackageAutoInstallAndUpdateSettings Get();

        ValidationResult Save(PackageAutoInstallAndUpdateSettings packageAutoInstallAndUpdateSettings);
    }
}
