using System;
using System.Linq;
using SimsService.Events;
using SimsService.Loaders;
using SimsService.Messaging;
using SimsService.Utils;

namespace SimsService.Package.Configuration.Host.Loader
{
    /// <summary>
    /// The configuration domain's loader: creates the <see cref="PackageConfigurationLoader{T}"/> for the configuration
    /// model of the package's configuration assembly (marked [assembly: Service]) and tells the runner it is ready.
    /// </summary>
    public class PackageConfigurationApplicationLoader : IApplicationLoader
    {
        private IDisposable _loader;

        public IDisposable Load()
        {
            // First throws when no assembly marked [assembly: Service] under the base directory
            // holds a non-abstract ConfigModel subclass. When several match, the first one found
            // is used.
            var configModelType = AssemblyFinder.AssembliesFromPath(AppDomain.CurrentDomain.BaseDirectory, a => a.IsDefined(typeof(ServiceAttribute), false))
                .SelectMany(a => a.GetTypes())
                .First(t => typeof(Models.ConfigModel).IsAssignableFrom(t) && !t.IsAbstract);

            // The loader is generic over the model type, which is only known at run time, so it is
            // built by reflection.
            _loader = (IDisposable)Activator.CreateInstance(typeof(PackageConfigurationLoader<>).MakeGenericType(configModelType));
            EventAggregator.SendMessage(new LoaderStarted());
            return this;
        }

        public void Dispose()
        {
            _loader?.Dispose();
        }
    }
}
