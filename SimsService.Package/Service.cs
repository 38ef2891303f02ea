/*
 * Base for a loadable package driven by messages. Load subscribes it to EventAggregator and
 * announces LoaderStarted. A PackageStartEvent then creates the logger, applies proxy settings and
 * calls the subclass Start with the deserialized installations. A PackageStopEvent calls Stop.
 * Log4NetLogger exists only after a start event, so errors before that go unlogged.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SimsService.Events;
using SimsService.Loaders;
using SimsService.Log4Net;
using SimsService.Messaging;
using SimsService.Messaging.Interfaces;
using SimsService.Package.Events;
using SimsService.Package.Models;
using SimsService.Package.Proxy;

namespace SimsService.Package
{
    public abstract class Service : IApplicationLoader, IDisposable, IListener<PackageStartEvent>, IListener<PackageStopEvent>, IListener<SetProxySettingsEvent>
    {
        protected Log4NetLogger Log4NetLogger;

        public abstract string FullyQualifiedName { get; }

        public abstract string Name { get; }


        /// <summary>
        /// Returns itself, so disposing the result runs the subclass Dispose.
        /// </summary>
        public IDisposable Load()
        {
            EventAggregator.Messaging.AddListener(this);
            EventAggregator.SendMessage(new LoaderStarted());
            return this;
        }

        public abstract void Start(string localDataFolder, IEnumerable<SimsInstallation> simsInstallations);
        
        public abstract void Stop();
        public abstract void Dispose();

        protected void Initialise(PackageStartEvent message)
        {
            // Created before the proxy is set so that ProxySetter can log failures.
            Log4NetLogger = new Log4NetLogger(message.LogFolder);

            var proxySetter = new ProxySetter(Log4NetLogger);
            proxySetter.ConfigureWebProxy(message.ProxySettings);
        }
       
        public void Receive(PackageStartEvent message)
        {
            try
            {
                Initialise(message);

                // If the JSON is malformed or Start throws, only the exception message is logged
                // and the stack trace is dropped.
                Start(message.LocalDataFolder,
                    JsonConvert.DeserializeObject<IEnumerable<SimsInstallation>>(message.SimsInstallations));
            }
            catch (Exception e)
            {
                if (Log4NetLogger != null)
                {
                    Log4NetLogger.Error(e.Message);
                }
            }
        }

        public void Receive(PackageStopEvent message)
        {
            try
            {
                Stop();
            }
            catch (Exception e)
            {
                if (Log4NetLogger != null)
                {
                    Log4NetLogger.Error(e.Message);
                }
            }
        }

        public void Receive(SetProxySettingsEvent message)
        {
            // Uses the logger created by the last start event. ConfigureWebProxy handles its own
            // exceptions.
            var proxySetter = new ProxySetter(Log4NetLogger);
            proxySetter.ConfigureWebProxy(message.ProxySettings);
        }
    }
}
