/*
 * Runs inside a separate AppDomain as a MarshalByRefObject, so callers in another domain reach it
 * through a remoting proxy. RegisterDependenciesForService must run before CreateHostedService,
 * which resolves from the Unity container it creates. LoadAssembliesFromFolder must also run first
 * so there are types to search. CreateHostedService finds the one concrete AbstractHostedService
 * type among the loaded assemblies and builds it through the container.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Unity;
using SimsService.Shared.Implementation;
using SimsService.Shared.SDK;
using SimsServiceHost.Common.Configuration;
using SimsServiceHost.Common.Configuration.Interfaces;
using SimsServiceHost.InternalServices.Implementaton;

namespace SimsServiceHost.Loader
{
    /// <summary>
    /// Lives in a package's AppDomain: loads the package's assemblies and creates its hosted service.
    /// </summary>
    internal class AssemblyLoader : MarshalByRefObject
    {
        private readonly List<Assembly> _assemblies = new List<Assembly>();
        private IUnityContainer _container;

        public void RegisterDependenciesForService(string dataStoreLocation)
        {
            // Hooked before any package assembly loads, so references that cannot be bound
            // otherwise are looked up among already loaded assemblies, then in this assembly's
            // folder.
            System.AppDomain.CurrentDomain.AssemblyResolve += ResolveFromHostFolder;
            _container = new UnityContainer();
            _container.RegisterType<ILogger, TraceLogger>();
            SubServiceBootstrapper.BootstrapTypeForServices(_container);
            _container.RegisterInstance<IConfigurationSettings>(new ConfigurationSettings { DataStoreLocation = dataStoreLocation });
        }

        public void LoadAssembliesFromFolder(string location)
        {
            foreach (var file in Directory.GetFiles(location, "*.dll"))
            {
                try
                {
                    // Native DLLs in the folder throw BadImageFormatException and are skipped;
                    // other load errors propagate.
                    _assemblies.Add(Assembly.LoadFrom(file));
                }
                catch (BadImageFormatException)
                {
                    // not a managed assembly
                }
            }
        }

        public AbstractHostedService CreateHostedService(ProxySettings proxySettings, string dataStoreLocation)
        {
            var serviceType = _assemblies.SelectMany(Types)
                .Single(x => typeof(AbstractHostedService).IsAssignableFrom(x) && x.IsClass && !x.IsAbstract);
            var hostedService = (AbstractHostedService)_container.Resolve(serviceType);
            hostedService.ProxySetter = _container.Resolve<IProxySetter>();
            hostedService.SetProxySettings(proxySettings);
            return hostedService;
        }

        public override object InitializeLifetimeService()
        {
            // A null lease makes the remoting object live indefinitely, so its proxy does not
            // expire while still in use.
            return null;
        }

        private static IEnumerable<Type> Types(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Types that failed to load come back as null entries and are dropped, so one bad
                // type does not hide the rest.
                return e.Types.Where(x => x != null);
            }
        }

        private static Assembly ResolveFromHostFolder(object sender, ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name).Name;
            var loaded = System.AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.GetName().Name == name);
            if (loaded != null)
            {
                return loaded;
            }

            var file = Path.Combine(Path.GetDirectoryName(typeof(AssemblyLoader).Assembly.Location), name + ".dll");
            return File.Exists(file) ? Assembly.LoadFrom(file) : null;
        }
    }
}
