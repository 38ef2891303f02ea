/*
 * Adapts a Unity container to MVC's IDependencyResolver; Global.asax installs it as the resolver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Unity;

namespace SimsServiceHost.ManagementConsole.Web
{
    /// <summary>
    /// Lets MVC build controllers (and whatever asks DependencyResolver.Current) from the Unity container.
    /// </summary>
    public class UnityDependencyResolver : IDependencyResolver
    {
        private readonly IUnityContainer _container;

        public UnityDependencyResolver(IUnityContainer container)
        {
            _container = container;
        }

        public object GetService(Type serviceType)
        {
            // Unregistered interfaces and abstract types give null, so MVC uses its own defaults.
            // Concrete types are built by Unity even when they are not registered.
            if ((serviceType.IsInterface || serviceType.IsAbstract) && !_container.IsRegistered(serviceType))
            {
                return null;
            }

            return _container.Resolve(serviceType);
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            try
            {
                return _container.ResolveAll(serviceType);
            }
            catch (ResolutionFailedException)
            {
                // A resolution failure yields an empty sequence instead of reaching MVC as an
                // exception.
                return Enumerable.Empty<object>();
            }
        }
    }
}
