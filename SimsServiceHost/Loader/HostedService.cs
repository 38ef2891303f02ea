/*
 * Forwards start, stop and proxy-setting calls, without changing them, to a service built inside a
 * separate application domain. This gives the loader a handle to that service through the
 * IHostedService interface.
 */
using System.Collections.Generic;
using SimsService.Shared.Implementation;

namespace SimsServiceHost.Loader
{
    internal class HostedService : IHostedService
    {
        private readonly AbstractHostedService _hostedService;

        public HostedService(AbstractHostedService hostedService)
        {
            _hostedService = hostedService;
        }
        
        public void Start(string localDataFolder, IEnumerable<SimsInstallation> schools)
        {
            _hostedService.Start(localDataFolder, schools);
        }

        public void Stop()
        {
            _hostedService.Stop();
        }

        public void SetProxySettings(ProxySettings proxySettings)
        {
            _hostedService.SetProxySettings(proxySettings);
        }
    }
}
