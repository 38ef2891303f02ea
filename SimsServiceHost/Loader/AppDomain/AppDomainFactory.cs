/*
 * Creates a new application domain named after the host. Its base directory is the package
 * location, it uses the given configuration file and it takes the current domain's evidence, and
 * the result is wrapped for service loading.
 */
using System;
using SimsServiceHost.Loader.AppDomain.Interfaces;

namespace SimsServiceHost.Loader.AppDomain
{
    public class AppDomainFactory : IAppDomainFactory
    {
        public IAppDomain Create(string location, string config, string hostName)
        {
            var setup = new AppDomainSetup
            {
                ApplicationBase = location,
                ConfigurationFile = config
            };

            var evidence = System.AppDomain.CurrentDomain.Evidence;

            var appDomain = System.AppDomain.CreateDomain(hostName, evidence, setup);

            return new AppDomain(appDomain);
        }
    }
}
