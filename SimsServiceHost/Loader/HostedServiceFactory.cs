/*
 * Builds a hosted service for an installed package by asking the given application domain to load
 * the package's installation folder. The result is then wrapped in a local forwarding handle.
 */
using SimsServiceHost.Common.Proxy;
using SimsServiceHost.Loader.AppDomain.Interfaces;
using SimsServiceHost.Loader.Models;

namespace SimsServiceHost.Loader
{
    public class HostedServiceFactory : IHostedServiceFactory
    {
        public IHostedService CreateHostedService(IAppDomain appDomain, IProxyProvider proxyProvider, InstalledPackage installedPackage, string dataStoreLocation)
        {
            var hostedService = appDomain.CreateHostedService(proxyProvider, installedPackage.InstallationFolder, dataStoreLocation);
            return new HostedService(hostedService);
        }
    }
}
