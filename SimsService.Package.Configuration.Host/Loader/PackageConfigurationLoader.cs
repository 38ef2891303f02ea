/*
 * Hosts the configuration web site for one package. The loader registers itself with the event
 * aggregator when constructed. When a PackageConfigurationParameter message arrives, it creates a
 * logger at the message's LogPath and builds a Nancy bootstrapper for config model type T. It then
 * starts a self-hosted Nancy server at the message's Uri and announces ServiceStarted. Disposing
 * stops the server if one was created.
 */
using Nancy;
using Nancy.Hosting.Self;
using SimsService.Events;
using SimsService.Log4Net;
using SimsService.Messaging;
using SimsService.Messaging.Interfaces;
using SimsService.Package.Configuration.Host.Nancy;
using System;

namespace SimsService.Package.Configuration.Host.Loader
{
    public class PackageConfigurationLoader<T> :
        IDisposable,
        IListener<PackageConfigurationParameter>
        where T : Models.ConfigModel
    {
        private NancyHost _nancyHost;
        private Log4NetLogger _log4NetLogger;

        public PackageConfigurationLoader()
        {
            // Registering here is what makes Receive reachable, so a message sent before
            // construction is not seen.
            EventAggregator.Messaging.AddListener(this);
        }

        public void Dispose()
        {
            if (null != _nancyHost)
                _nancyHost.Dispose();
        }

        public void Receive(PackageConfigurationParameter message)
        {
            try
            {
                var packageConfigurationParameter = message;

                // The logger is created before anything else so the catch block has something to
                // log to.
                _log4NetLogger = new Log4NetLogger(packageConfigurationParameter.LogPath);

                var nancyBootstrapper = new NancyBootstrapper(packageConfigurationParameter, typeof(T), _log4NetLogger);
                _nancyHost = new NancyHost(new Uri(packageConfigurationParameter.Uri), nancyBootstrapper);
                _nancyHost.Start();
                // Sent only if Start returned without throwing, carrying this assembly's simple
                // name.
                EventAggregator.SendMessage(new ServiceStarted() { ActivatorTypeName = GetType().Assembly.GetName().Name });
            }
            catch (Exception e)
            {
                // If the logger constructor itself throws, the failure is swallowed without any
                // record.
                if (null != _log4NetLogger)
                    _log4NetLogger.Error("Error hosting Nancy. ", e);
            }
        }
    }
}
