using SimsServiceHost.Loader.Models;
using SimsServiceHost.Common;
using SimsServiceHost.Common.Enums;
using SimsServiceHost.Common.Services.Model;
using SimsService.Shared.Implementation;

namespace SimsServiceHost.Packages.Executers.Interfaces
{
    /// <summary>
    ///     Interface which represents a mechanism for executing an installed package
    /// </summary>
    internal interface IPackageExecuter
    {
        /// <summary>
        ///     Gets the package.
        /// </summary>
        /// <value>
        ///     The package.
        /// </value>
        InstalledPackage Package { get; }

        /// <summary>
        ///     Gets the status.
        /// </summary>
        /// <value>
        ///     The status.
        /// </value>
        SubServiceStatus Status { get; }

        /// <summary>
        ///     Loads this instance.
        /// </summary>
        /// <returns>returns sub service status with errors</returns>
        SubServiceStatusWithErrors Load();

        /// <summary>
        ///     Starts this instance.
        /// </summary>
        /// <returns>returns sub service status with errors</returns>
        SubServiceStatusWithErrors Start();

        /// <summary>
        ///     Stops this instance.
        /// </summary>
        /// <returns>returns sub service status with errors</returns>
        SubServiceStatusWithErrors Stop();

        /// <summary>
        ///     Uninstalls this instance.
        /// </summary>
        /// <returns>returns sub service status with errors</returns>
        SubServiceStatusWithErrors Unload();

        /// <summary>
        /// Sets the proxy settings.
        /// </summary>
        /// <param name="proxySettings"></param>
        void SetProxySettings(ProxySettings proxySettings);

        /// <summary>
        /// Minimum supported SIMS Version.
        /// </summary>
        Version MinimumSimsVersion { get; }

        /// <summary>
        /// Maximum supported SIMS Version.
        /// </summary>
        Version MaximumSimsVersion { get; }
    }
}
