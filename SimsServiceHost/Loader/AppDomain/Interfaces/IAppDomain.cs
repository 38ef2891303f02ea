using SimsService.Shared.Implementation;
using SimsServiceHost.Common.Proxy;

namespace SimsServiceHost.Loader.AppDomain.Interfaces
{
    /// <summary>
    ///     Interface over a .Net <see cref="System.AppDomain" />
    /// </summary>
    public interface IAppDomain
    {
        /// <summary>
        ///     Unloads this instance of AppDomain from the current process
        /// </summary>
        void Unload();

        /// <summary>
        /// Creates the hosted service with the location specified
        /// </summary>
        /// <param name="proxyProvider">Proxy Provider using which the proxy information is provided</param>
        /// <param name="location">Location of the service</param>
        /// <param name="dataStoreLocation">Data store location for the service</param>
        /// <returns>An IHostedService instance</returns>
        AbstractHostedService CreateHostedService(IProxyProvider proxyProvider, string location, string dataStoreLocation);
    }
}
