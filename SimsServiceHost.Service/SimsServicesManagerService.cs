/*
 * Runs either as an operating-system service or, with a "console" argument, as a foreground
 * process that waits for Ctrl+C. In both modes it loads the host into a ServiceRunner and restarts
 * it when asked. StartService picks a host folder, and StartHost builds a runner for that folder,
 * subscribes this object to the runner's messaging and starts it. SendConfiguration is passed as
 * the runner's PostStartAction: it waits for the host's ServiceStarted message, then sends the
 * data store location as JSON in a "Configuration" message. The two Receive methods queue restarts
 * that stop and start the host under the shared _sync lock, which also guards _serviceRunner.
 * OnStop bounds the stop by HostStopTimeout.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SimsService.Events;
using SimsService.Messaging.Interfaces;
using SimsService.Runner;

namespace SimsServiceHost.Service
{
    /// <summary>
    /// The SIMS Services Manager service: runs the host (HostFactory, in the SimsServiceHost folder) in a runner domain,
    /// hands it the data store, and restarts it when the host asks.
    /// </summary>
    public class SimsServicesManagerService : ServiceBase, IListener<ServiceRestart>, IListener<ServiceRestartRequired>
    {
        public const string SimsServicesManagerServiceName = "SIMSServicesManager";
        private const string HostFolderName = "SimsServiceHost";
        private const int HostStartTimeout = 60 * 1000;
        /// <summary>
        /// 60 * 1000 = 60000, which is one minute, because Task.Wait in OnStop reads it as
        /// milliseconds.
        /// </summary>
        private const int HostStopTimeout = 60 * 1000;
        private readonly string _installFolder;
        private readonly string _dataStoreLocation;
        /// <summary>
        /// Guards _serviceRunner. A C# lock re-enters on the same thread, so Restart can hold it
        /// while StopService and StartHost take it again.
        /// </summary>
        private readonly object _sync = new object();
        private ServiceRunner _serviceRunner;

        public SimsServicesManagerService()
            : this(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["dataStoreLocation"])
        {
        }

        public SimsServicesManagerService(string installFolder, string dataStoreLocation)
        {
            ServiceName = SimsServicesManagerServiceName;
            _installFolder = installFolder;
            _dataStoreLocation = dataStoreLocation;
        }

        public static void Main(string[] args)
        {
            // TrimStart removes every leading '-' and '/', and the comparison ignores case. So
            // "console", "-console", "--Console" and "/CONSOLE" all select console mode.
            if (args.Length > 0 && args[0].TrimStart('-', '/').Equals("console", StringComparison.OrdinalIgnoreCase))
            {
                // A relative second argument is made absolute against the current directory, so
                // "data" becomes "<current directory>/data".
                var service = args.Length > 1
                    ? new SimsServicesManagerService(AppDomain.CurrentDomain.BaseDirectory, Path.GetFullPath(args[1]))
                    : new SimsServicesManagerService();
                var stopped = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) =>
                {
                    // Cancelling the Ctrl+C keeps the process alive, so the host is stopped
                    // through OnStop rather than killed with the process.
                    e.Cancel = true;
                    stopped.Set();
                };
                service.StartService();
                Console.WriteLine("{0} is running (data store {1}). Press Ctrl+C to stop.", SimsServicesManagerServiceName, service._dataStoreLocation);
                stopped.WaitOne();
                // OnStop can end the process with exit code 1 if the host takes longer than
                // HostStopTimeout to stop.
                service.OnStop();
                return;
            }

            Run(new SimsServicesManagerService());
        }

        /// <summary>
        /// Starts the host from the newest self-updated host folder of the data store, else from the installed one.
        /// </summary>
        public void StartService()
        {
            StartHost(HostFolder());
        }

        public void StopService()
        {
            lock (_sync)
            {
                // The null check makes a repeated stop do nothing, and clearing the field lets
                // StartHost install a fresh runner.
                if (_serviceRunner != null)
                {
                    _serviceRunner.Dispose();
                    _serviceRunner = null;
                }
            }
        }

        public void Receive(ServiceRestart message)
        {
            // The restart runs on a pool thread, outside the delivery of this message. The message
            // comes from the runner that Restart disposes.
            ThreadPool.QueueUserWorkItem(_ => Restart(HostFolder()));
        }

        public void Receive(ServiceRestartRequired message)
        {
            // The host names the folder to restart from, and HostFolder's search is skipped.
            ThreadPool.QueueUserWorkItem(_ => Restart(message.Location));
        }

        protected override void OnStart(string[] args)
        {
            StartService();
        }

        protected override void OnStop()
        {
            // Mono 6.8 can hang unloading the host domain (a WCF listener's thread that does not take the abort): the process ends without it.
            if (!Task.Run(() => StopService()).Wait(HostStopTimeout))
            {
                Environment.Exit(1);
            }
        }

        private void Restart(string hostFolder)
        {
            // Stop and start happen under one lock hold, so no other restart or stop can slip in
            // between them.
            lock (_sync)
            {
                StopService();
                StartHost(hostFolder);
            }
        }

        private void StartHost(string hostFolder)
        {
            lock (_sync)
            {
                var serviceRunner = new ServiceRunner(new ServiceParameter
                {
                    ApplicationBase = hostFolder,
                    ApplicationName = HostFolderName,
                    PostStartAction = SendConfiguration
                });
                // The listener is registered before Start, so this object already listens by the
                // time the host can send ServiceRestart or ServiceRestartRequired.
                serviceRunner.Messaging.AddListener(this);
                // The field is set before Start, so if Start throws, a later StopService still
                // disposes this runner.
                _serviceRunner = serviceRunner;
                serviceRunner.Start();
            }
        }

        private void SendConfiguration(ServiceRunner serviceRunner)
        {
            serviceRunner.WaitForMessage<ServiceStarted>(() => { }, HostStartTimeout);
            serviceRunner.SendRemotely(new ServiceMessage
            {
                Category = "Configuration",
                Message = JsonConvert.SerializeObject(new { DataStoreLocation = _dataStoreLocation })
            });
        }

        private string HostFolder()
        {
            // Self-updated hosts are expected in <data
            // store>/Packages/HostService/SimsServiceHost/<version>.
            var updates = new DirectoryInfo(Path.Combine(_dataStoreLocation ?? string.Empty, "Packages", "HostService", HostFolderName));
            // Only subfolders whose names parse as a Version and that hold a manifest.subservice
            // count, and the highest version wins. For example, with "1.2.0", "1.10.0" and
            // "latest", "latest" is dropped, and 1.10.0 beats 1.2.0 because versions compare
            // numerically.
            var newest = updates.Exists
                ? updates.GetDirectories()
                    .Select(x => new { Folder = x, Version = Version.TryParse(x.Name, out var version) ? version : null })
                    .Where(x => x.Version != null && File.Exists(Path.Combine(x.Folder.FullName, "manifest.subservice")))
                    .OrderByDescending(x => x.Version)
                    .FirstOrDefault()
                : null;
            // With no qualifying update, or no updates folder at all, the host comes from the
            // install folder.
            return newest != null ? newest.Folder.FullName : Path.Combine(_installFolder, HostFolderName);
        }
    }
}
