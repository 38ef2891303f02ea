using SimsServiceHost.Loader.Models;
using SimsService.Shared.SDK;

namespace SimsServiceHost.Packages.Executers.Interfaces
{
    /// <summary>
    ///     Factory interface for creating mechanisms to run packages
    /// </summary>
    internal interface IPackageExecuterFactory
    {
        /// <summary>
        /// Builds an executer for one installed package, which logs through the supplied logger.
        /// </summary>
        IPackageExecuter Create(InstalledPackage installedPackage, ILogger logger);
    }
}
