using System;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using SimsService.Events;
using SimsService.Loaders;
using SimsService.Logging;
using SimsService.Messaging;
using SimsService.Messaging.Interfaces;

namespace SimsService.Runner
{
    /// <summary>
    /// Runs the <see cref="IApplicationLoader"/> found in a folder in a child AppDomain of its own, and carries
    /// messages both ways: <see cref="SendRemotely"/> to the child's <see cref="EventAggregator"/>, and the child's
    /// <see cref="EventAggregator.SendMessage"/> to <see cref="Messaging"/>. Listeners run on the sender's thread,
    /// so a listener that disposes its own runner (a restart) must do so on another thread.
    /// </summary>
    public class ServiceRunner : IDisposable
    {
        private const int ServiceStartTimeoutMs = 300000;

        private readonly ServiceParameter _serviceParameter;
        private readonly ILogger _logger;
        private readonly string _logFolder;
        private readonly MessageBroker _messaging = new MessageBroker();
        private readonly object _sync = new object();
        private AppDomain _domain;
        private ServiceDomainAgent _agent;
        private MessageEndpoint _endpoint;
        private MessageEndpoint _childEndpoint;

        public ServiceRunner(ServiceParameter serviceParameter)
            : this(serviceParameter, null, null)
        {
        }

        internal ServiceRunner(ServiceParameter serviceParameter, ILogger logger, string logFolder)
        {
            _serviceParameter = serviceParameter;
            _logger = logger;
            _logFolder = logFolder;
        }

        public IMessaging Messaging
        {
            get { return _messaging; }
        }

        /// <summary>
        /// Creates the child domain, creates its loader and starts the loader's Load there, then runs the PostStartAction.
        /// </summary>
        public void Start()
        {
            lock (_sync)
            {
                var setup = new AppDomainSetup
                {
                    ApplicationBase = _serviceParameter.ApplicationBase,
                    ApplicationName = _serviceParameter.ApplicationName,
                    ConfigurationFile = ConfigurationFile()
                };

                _domain = AppDomain.CreateDomain(_serviceParameter.ApplicationName, AppDomain.CurrentDomain.Evidence, setup);
                try
                {
                    _agent = CreateAgent();
                    _endpoint = new MessageEndpoint(_messaging);
                    _childEndpoint = _agent.Start(_endpoint, _logFolder);
                }
                catch (Exception e)
                {
                    _logger?.Error($"Failed to start {_serviceParameter.ApplicationName} from {_serviceParameter.ApplicationBase}", e);
                    Unload();
                    throw;
                }

                _logger?.Information($"Started {_serviceParameter.ApplicationName} from {_serviceParameter.ApplicationBase}");
            }

            _serviceParameter.PostStartAction?.Invoke(this);
        }

        public void SendRemotely(object message)
        {
            var childEndpoint = _childEndpoint;
            if (childEndpoint == null)
            {
                throw new InvalidOperationException($"{_serviceParameter.ApplicationName} is not running");
            }

            MessageEndpoint.Send(childEndpoint, message);
        }

        public T WaitForMessage<T>(Action action, int timeoutMs) where T : class
        {
            return _messaging.WaitForMessage<T>(action, timeoutMs);
        }

        /// <summary>
        /// Waits for the child's <see cref="ServiceStarted"/> naming T or T's assembly.
        /// </summary>
        public void WaitForServiceToStart<T>() where T : IApplicationLoader
        {
            _messaging.WaitForMessage<ServiceStarted>(
                s => s.ActivatorTypeName == typeof(T).Name || s.ActivatorTypeName == typeof(T).Assembly.GetName().Name,
                () => { }, ServiceStartTimeoutMs);
        }

        /// <summary>
        /// Disposes what the child's loader loaded and unloads the child domain. Safe to call more than once.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                if (_domain == null)
                {
                    return;
                }

                try
                {
                    // no ?. on a remote object: it calls without callvirt, which Mono runs on the proxy itself
                    if (_agent != null)
                    {
                        _agent.Stop();
                    }
                }
                catch (Exception e)
                {
                    _logger?.Error($"Failed to stop {_serviceParameter.ApplicationName}", e);
                }

                Unload();
                _logger?.Information($"Stopped {_serviceParameter.ApplicationName}");
            }
        }

        private ServiceDomainAgent CreateAgent()
        {
            var type = typeof(ServiceDomainAgent);
            var ownCopy = Path.Combine(_serviceParameter.ApplicationBase, Path.GetFileName(type.Assembly.Location));

            // The child must use the framework assembly of its own folder, the one its loader was built against,
            // so that both see the same EventAggregator.
            if (File.Exists(ownCopy))
            {
                return (ServiceDomainAgent)_domain.CreateInstanceAndUnwrap(type.Assembly.FullName, type.FullName);
            }

            return (ServiceDomainAgent)_domain.CreateInstanceFromAndUnwrap(type.Assembly.Location, type.FullName);
        }

        private string ConfigurationFile()
        {
            var own = Path.Combine(_serviceParameter.ApplicationBase, _serviceParameter.ApplicationName + ".config");
            return File.Exists(own) ? own : AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
        }

        private void Unload()
        {
            _childEndpoint = null;
            _agent = null;
            try
            {
                AppDomain.Unload(_domain);
            }
            catch (Exception e)
            {
                _logger?.Error($"Failed to unload {_serviceParameter.ApplicationName}", e);
            }

            _domain = null;
            if (_endpoint != null)
            {
                RemotingServices.Disconnect(_endpoint);
                _endpoint = null;
            }
        }
    }
}
