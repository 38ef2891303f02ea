using SimsServiceHost.Loader.AppDomain.Interfaces;
using SimsServiceHost.Loader.Models;
using SimsServiceHost.Common.Proxy;

namespace SimsServiceHost.Loader
{
    /// <summary>
    ///     Factory interface used to create instances of a IHostedService
    /// </summary>
    public interface IHostedServiceFactory
    {
        /// <summary>
        ///     Creates a IHostedService from the supplied AppDomain, InstalledPackage and other supporting information
        /// </summary>
        /// <param name="appDomain">Appdomain within which the service will be hosted</param>
        /// <param name="proxyProvider">Proxy Provider using which the proxy information is provided</param>
        /// <param name="installedPackage">Installed package for the hosted service</param>
        /// <param name="dataStoreLocation">Location of the datastore for the service</param>
        /// <returns>An IHostedService instance for the specified service</returns>
        IHostedService CreateHostedService(IAppDomain appDomain, IProxyProvider proxyProvider, InstalledPackage installedPackage, string dataStoreLocation);
    }
}
