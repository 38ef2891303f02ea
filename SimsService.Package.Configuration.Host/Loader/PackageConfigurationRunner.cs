/*
 * Runs the configuration host as a separate service built by Bootstrapper.ServiceWithLog4Net. The
 * service is named after the parameter's ApplicationName and based at PackageLocation. Once it
 * starts, the post-start action waits for a LoaderStarted event and then sends the whole parameter
 * object remotely. That object is the message type PackageConfigurationLoader listens for. The
 * remaining members delegate to the wrapped ServiceRunner.
 */
using System;
using SimsService.Loaders;
using SimsService.Log4Net;
using SimsService.Messaging.Interfaces;
using SimsService.Runner;
using SimsService.Utils;

namespace SimsService.Package.Configuration.Host.Loader
{
    public class PackageConfigurationRunner : IDisposable
    {
        public PackageConfigurationRunner(PackageConfigurationParameter packageConfigurationParameter)
        {
            _serviceRunner = Bootstrapper.ServiceWithLog4Net(new ServiceParameter
            {
                PostStartAction = runner =>
                {
                    // The lambda succeeds only when a LoaderStarted message arrives within the
                    // WaitForMessage timeout. Wait.Until retries it with the given interval and
                    // limit.
                    var loaded = Wait.Until(() =>
                    {
                        if (null == runner.WaitForMessage<SimsService.Events.LoaderStarted>(() => { }, 300000))
                            return false;
                        return true;
                    }, 500, 5000);

                    // If the loader never reports started, the parameter is never sent and no web
                    // host comes up.
                    if (!loaded)
                        return;

                    runner.SendRemotely(packageConfigurationParameter);
                },
                ApplicationBase = packageConfigurationParameter.PackageLocation,
                ApplicationName = packageConfigurationParameter.ApplicationName
            }, packageConfigurationParameter.LogPath);
        }

        private readonly ServiceRunner _serviceRunner;

        public void Start()
        {
            _serviceRunner.Start();
        }

        public void Stop()
        {
            // Stop disposes the runner rather than pausing it.
            _serviceRunner.Dispose();
        }

        /// <summary>
        /// Listeners attach to the runner's own messaging channel, not the in-process
        /// EventAggregator.
        /// </summary>
        public void AddListener(object listener)
        {
            _serviceRunner.Messaging.AddListener(listener);
        }

        public void Dispose()
        {
            if (null != _serviceRunner)
                Stop();
        }

        public void WaitForServiceToStart<T>()
            where T : IApplicationLoader
        {
            _serviceRunner.WaitForServiceToStart<T>();
        }
    }
}
