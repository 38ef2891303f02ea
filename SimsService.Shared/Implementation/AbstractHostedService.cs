/*
 * Base class for a service that runs behind a remoting proxy when called from another application
 * domain. A host starts it with a local data folder and a set of installations, and later stops
 * it. Proxy settings pushed to the service are passed on to an optional, assignable setter.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;
using SimsService.Shared.SDK;

namespace SimsService.Shared.Implementation
{
    public abstract class AbstractHostedService : MarshalByRefObject
    {
        public abstract string FullyQualifiedName { get; }

        public abstract string Name { get; }

        public abstract void Start(string localDataFolder, IEnumerable<SimsInstallation> simsInstallations);

        public abstract void Stop();
        
        [SecurityPermissionAttribute(SecurityAction.Demand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override Object InitializeLifetimeService()
        {
            // Returning null gives the remoting object an unlimited lease, so the host's proxy is
            // not disconnected after the default lifetime runs out.
            return null;
        }

        public IProxySetter ProxySetter { get; set; }

        public virtual void SetProxySettings(ProxySettings proxySettings)
        {
            // If no setter has been assigned, the settings are ignored. Derived classes can
            // override this method to handle them directly.
            if (ProxySetter != null)
            {
                ProxySetter.ConfigureWebProxy(proxySettings);
            }
        }
    }
}
