/*
 * Wraps one separate application domain, which can build a hosted service inside itself and be
 * unloaded. CreateHostedService creates an AssemblyLoader inside the domain and uses it to
 * register dependencies for the data store, load the assemblies in the package folder and build
 * the service. Unload tears the domain down and retries for a while if the first attempt is
 * refused.
 */
using System;
using System.Threading;
using SimsService.Shared.Implementation;
using SimsServiceHost.Common.Proxy;
using SimsServiceHost.Loader.AppDomain.Interfaces;

namespace SimsServiceHost.Loader.AppDomain
{
    internal class AppDomain : IAppDomain
    {
        private readonly System.AppDomain _applicationDomain;

        public AppDomain(System.AppDomain appDomain)
        {
            _applicationDomain = appDomain;
        }

        void IAppDomain.Unload()
        {
            try
            {
                System.AppDomain.Unload(_applicationDomain);
            }
            catch (CannotUnloadAppDomainException)
            {
                var tries = 0;
                // If the first unload throws CannotUnloadAppDomainException, up to three more
                // tries follow, each after three seconds. A failure on the last try is swallowed.
                while (tries < 3)
                {
                    Thread.Sleep(3000);
                    try
                    {
                        System.AppDomain.Unload(_applicationDomain);
                        break;
                    }
                    catch (Exception)
                    {
                        tries++;
                    }
                }
            }
        }

        public AbstractHostedService CreateHostedService(IProxyProvider proxyProvider, string location, string dataStoreLocation)
        {
            var loaderType = typeof(AssemblyLoader);
            // The loader is created from this assembly's own file inside the target domain, and
            // calls to it cross into that domain.
            var proxyInterface = (AssemblyLoader)_applicationDomain.CreateInstanceFromAndUnwrap(loaderType.Assembly.Location, loaderType.FullName);

            proxyInterface.RegisterDependenciesForService(dataStoreLocation);
            proxyInterface.LoadAssembliesFromFolder(location);

            return proxyInterface.CreateHostedService(proxyProvider.Get(), dataStoreLocation);
        }
    }
}
