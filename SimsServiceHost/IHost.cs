namespace SimsServiceHost
{
    using System.Collections.Generic;

    using SimsService.Shared.Implementation;

    using SimsServiceHost.Common;
    using SimsServiceHost.Common.Models;
    using SimsServiceHost.Common.Services.Model;
    using SimsServiceHost.Loader.Models;

    /// <summary>
    /// Service host responsible for core sims service host functionality.
    /// </summary>
    public interface IHost
    {
        /// <summary>
        /// Load the host.
        /// </summary>
        /// <returns>Host mode.</returns>
        HostMode Load();

        /// <summary>
        /// Check the package list for new packages to install.
        /// </summary>
        /// <param name="packages">List of packages</param>
        void PackageCheck(IEnumerable<InstalledPackage> packages);

        /// <summary>
        /// Apply proxy setting.
        /// </summary>
        /// <param name="proxySettings">Proxy settings</param>
        void SetProxySettings(ProxySettings proxySettings);

        /// <summary>
        /// Install an add-on or core bundle
        /// </summary>
        /// <param name="versionQualifiedName">Package name including version number</param>
        /// <param name="isAutoUpdate">Is this an auto update</param>
        /// <returns>Valid host mode (will throw on error).</returns>
        HostMode Install(string versionQualifiedName, bool isAutoUpdate);

        /// <summary>
        /// Uninstall a service package.
        /// </summary>
        /// <param name="fullyQualifiedName">Package name without version number</param>
        /// <returns>Valid host mode (will throw on error).</returns>
        HostMode Uninstall(string fullyQualifiedName);
            
        /// <summary>
        /// Start the host.
        /// </summary>
        /// <returns>Host mode.</returns>
        HostMode Start();

        /// <summary>
        /// Stop the host.
        /// </summary>
        /// <returns>Host mode.</returns>
        HostMode Stop();

        /// <summary>
        /// Load a subservice from a package.
        /// </summary>
        /// <param name="fullyQualifiedName">Fully qualified package name</param>
        /// <returns>Valid host mode (will throw on error)</returns>
        ValidationResult Load(string fullyQualifiedName);

        /// <summary>
        /// Unload a subservice from a package.
        /// </summary>
        /// <param name="fullyQualifiedName">Fully qualified package name</param>
        /// <returns>Valid host mode (will throw on error)</returns>
        ValidationResult Unload(string fullyQualifiedName);

        /// <summary>
        /// Start a specific service.
        /// </summary>
        /// <param name="fullyQualifiedName">Add-on name to start</param>
        /// <returns>The subservice and any errors</returns>
        SubserviceWithErrors Start(string fullyQualifiedName);

        /// <summary>
        /// Stop a specific service.
        /// </summary>
        /// <param name="fullyQualifiedName">Add-on name to stop</param>
        /// <returns>The subservice and any errors</returns>
        SubserviceWithErrors Stop(string fullyQualifiedName);

        /// <summary>
        /// Gets a list of all available services with their current status
        /// </summary>
        /// <returns>All installed services and their status</returns>
        IEnumerable<SubService> GetServices();
    }
}
