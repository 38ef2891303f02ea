/*
 * Configures Nancy for one package's configuration site. Views are looked up under the package
 * folder, and a single Config built from the package parameters and the model type is registered
 * for modules to resolve. Unhandled request errors are written to the log.
 */
using System;
using global::Nancy;
using global::Nancy.Bootstrapper;
using global::Nancy.TinyIoc;
using SimsService.Log4Net;
using SimsService.Package.Configuration.Host.Loader;
using SimsService.Package.Configuration.Models;

namespace SimsService.Package.Configuration.Host.Nancy
{
    /// <summary>
    /// Gives the configuration module the package's <see cref="Config"/>, finds the views in the package's
    /// configuration folder and logs the site's errors.
    /// </summary>
    public class NancyBootstrapper : DefaultNancyBootstrapper
    {
        private readonly PackageConfigurationParameter _packageConfigurationParameter;
        private readonly Type _configModelType;
        private readonly Log4NetLogger _log4NetLogger;

        public NancyBootstrapper(PackageConfigurationParameter packageConfigurationParameter, Type configModelType, Log4NetLogger log4NetLogger)
        {
            _packageConfigurationParameter = packageConfigurationParameter;
            _configModelType = configModelType;
            _log4NetLogger = log4NetLogger;
        }

        /// <summary>
        /// A new provider is returned on each read; it only reports the package location as Nancy's
        /// root path.
        /// </summary>
        protected override IRootPathProvider RootPathProvider => new PackageRootPathProvider(_packageConfigurationParameter.PackageLocation);

        protected override void ConfigureApplicationContainer(TinyIoCContainer container)
        {
            var parameter = _packageConfigurationParameter;
            // Registered as an instance, so every resolve from the application container gets this
            // same Config.
            container.Register(new Config(parameter.PackageName, parameter.ConfigLocation, parameter.PackageLocation, _configModelType));
        }

        protected override void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
            pipelines.OnError.AddItemToEndOfPipeline((context, exception) =>
            {
                _log4NetLogger.Error("Error in the configuration site. ", exception);
                // Returning null produces no response here, which leaves the error's response to
                // the rest of Nancy's error handling; this hook only logs.
                return null;
            });
        }

        private class PackageRootPathProvider : IRootPathProvider
        {
            private readonly string _rootPath;

            public PackageRootPathProvider(string rootPath)
            {
                _rootPath = rootPath;
            }

            public string GetRootPath()
            {
                return _rootPath;
            }
        }
    }
}
