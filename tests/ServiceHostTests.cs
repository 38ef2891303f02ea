/*
 * These tests start the real service executable under mono-service from a private copy of the
 * build output. In that copy, every service address and both web ports are moved to free ports.
 * The constructor lays out the copy and rewrites SimsServiceHost.config, and the test starts the
 * process, probes it from outside and stops it. The probes cover the log, the settings file, the
 * listening sockets and a console client running in a separate AppDomain. The Collection attribute
 * groups the class with any others in the "Service program" collection, and xUnit runs those one
 * after another. StartService, StopService, RepositoryRoot and ReadShared are internal so other
 * test classes can reuse them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using SimsServiceHost.Common.Enums;
using SimsServiceHost.Common.Services;
using Unity;
using Xunit;

namespace SimsServicesManager.Tests
{
    /// <summary>
    /// The service program started on a copy of the laid-out host folder (out/SimsServiceHost) with free ports and a temporary data store.
    /// </summary>
    [Collection("Service program")]
    public class ServiceHostTests : IDisposable
    {
        /// <summary>
        /// Each key holds a URI in appSettings; its port is replaced by the free port at the same
        /// index in _servicePorts.
        /// </summary>
        internal static readonly string[] AddressKeys =
        {
            "serviceBaseAddress", "schoolServiceBaseAddress", "agoraFmsClientServiceBaseAddress",
            "partnerHrpClientServiceBaseAddress", "teacherAppClientServiceBaseAddress", "csrAgentServiceBaseAddress"
        };

        private readonly string _root = Path.Combine(Path.GetTempPath(), "ssm-service-" + Guid.NewGuid().ToString("N"));
        private readonly string _dataStore;
        private readonly string _hostConfig;
        private readonly int[] _servicePorts;

        public ServiceHostTests()
        {
            _dataStore = Path.Combine(_root, "data");
            // The build output lives in "out" under the repository root; its top-level files and
            // those of its SimsServiceHost subfolder are copied, while deeper subfolders are not.
            var install = Path.Combine(RepositoryRoot(), "out");
            var hostFolder = Path.Combine(_root, "install", "SimsServiceHost");
            // ManagementSite is created empty inside the copied host folder.
            Directory.CreateDirectory(Path.Combine(hostFolder, "ManagementSite"));
            foreach (var file in Directory.GetFiles(install).Concat(Directory.GetFiles(Path.Combine(install, "SimsServiceHost"))))
            {
                // Replacing the "out" prefix with the temporary install folder keeps each file at
                // the same relative position.
                File.Copy(file, file.Replace(install, Path.Combine(_root, "install")));
            }

            // One free port is taken for each address key.
            _servicePorts = AddressKeys.Select(x => ConfigurationHubTests.FreePort()).ToArray();
            _hostConfig = Path.Combine(hostFolder, "SimsServiceHost.config");
            var config = XDocument.Load(_hostConfig);
            var appSettings = config.Root.Element("appSettings").Elements("add").ToDictionary(x => (string)x.Attribute("key"));
            for (var i = 0; i < AddressKeys.Length; i++)
            {
                appSettings[AddressKeys[i]].SetAttributeValue("value", new UriBuilder((string)appSettings[AddressKeys[i]].Attribute("value")) { Port = _servicePorts[i] }.Uri);
            }

            appSettings["webInterfacePort"].SetAttributeValue("value", ConfigurationHubTests.FreePort());
            appSettings["webConfigurationInterfacePort"].SetAttributeValue("value", ConfigurationHubTests.FreePort());
            config.Save(_hostConfig);
        }

        public void Dispose()
        {
            // An IOException during deletion is ignored, so cleanup never fails the test.
            try
            {
                Directory.Delete(_root, true);
            }
            catch (IOException)
            {
            }
        }

        [Fact]
        public void ServiceStartsTheHostWhoseServicesAnswerTheConsoleClientAndStopsThem()
        {
            var service = StartService(Path.Combine(_root, "install"), _dataStore);
            try
            {
                var log = Path.Combine(_dataStore, "Logs", "servicehost.log");
                // The test waits up to two minutes for the startup line; ReadShared can open the
                // log while the service still writes to it.
                Assert.True(SpinWait.SpinUntil(() => File.Exists(log) && ReadShared(log).Contains("Starting sub-services"), 120000));
                Assert.True(File.Exists(Path.Combine(_dataStore, "Settings.xml")));
                Assert.All(_servicePorts, port => Assert.True(Accepts(port)));
                // The services listen on loopback alone: 127.0.0.2, another address of this machine, is refused.
                Assert.All(_servicePorts, port => Assert.False(Accepts(port, IPAddress.Parse("127.0.0.2"))));

                // The new domain reads the rewritten host config, so the client inside it talks to
                // the moved ports; it is unloaded in the finally block even when an assertion
                // fails.
                var domain = AppDomain.CreateDomain("console", null, new AppDomainSetup
                {
                    ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                    ConfigurationFile = _hostConfig
                });
                try
                {
                    var client = (ConsoleClient)domain.CreateInstanceAndUnwrap(typeof(ConsoleClient).Assembly.FullName, typeof(ConsoleClient).FullName);
                    // The expected result is zero services, the assembly version and a settings
                    // status of NoErrors.
                    Assert.Equal(new[] { "0", "1.4.8.1", SettingsFileStatus.NoErrors.ToString() }, client.Call(_dataStore));
                }
                finally
                {
                    AppDomain.Unload(domain);
                }
            }
            finally
            {
                StopService(service);
            }

            // Once the service has stopped, no port accepts connections any more.
            Assert.All(_servicePorts, port => Assert.False(Accepts(port)));
        }

        /// <summary>
        /// The service program in a process of its own, as it runs as a service (mono-service in the foreground, the data store
        /// from its .exe.config). A process: Mono aborts when a second host domain builds Unity after one was unloaded.
        /// </summary>
        internal static Process StartService(string installFolder, string dataStore)
        {
            var program = Path.Combine(installFolder, "SimsServiceHost.Service.exe");
            // The data store location is written into the executable's own config before the
            // process starts.
            ConsoleSiteFixture.SetAppSettings(program + ".config", new Dictionary<string, string> { { "dataStoreLocation", dataStore } });
            // --no-daemon keeps mono-service in the foreground so the returned Process is the
            // service itself; -d sets the working folder and -l puts the lock file inside this
            // install folder.
            var start = new ProcessStartInfo("mono-service", $"--no-daemon \"-d:{installFolder}\" \"-l:{Path.Combine(installFolder, "service.lock")}\" \"{program}\"") { UseShellExecute = false };
            // MONO_IOMAP=all lets Mono match paths regardless of case and separator, and
            // MONO_ENV_OPTIONS disables the gshared optimisation.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["MONO_ENV_OPTIONS"] = "-O=-gshared";
            return Process.Start(start);
        }

        /// <summary>Stops the service as its users do (kill: SIGTERM, which a background start does not ignore, unlike SIGINT) and waits until its process has ended.</summary>
        internal static void StopService(Process service)
        {
            // kill with no signal option sends SIGTERM; if the process has not ended after two
            // minutes, it is killed outright.
            Process.Start("kill", service.Id.ToString()).WaitForExit();
            if (!service.WaitForExit(120000))
            {
                service.Kill();
                service.WaitForExit();
            }
        }

        /// <summary>
        /// The search climbs parent folders from the base directory until one holds
        /// SimsServicesManager.slnx; if none does, Parent reaches null and the loop throws
        /// NullReferenceException.
        /// </summary>
        internal static string RepositoryRoot()
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "SimsServicesManager.slnx")))
            {
                folder = folder.Parent;
            }

            return folder.FullName;
        }

        /// <summary>
        /// Returns true when a TCP connect succeeds and false on SocketException; the default
        /// address is loopback, 127.0.0.1.
        /// </summary>
        private static bool Accepts(int port, IPAddress address = null)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(address ?? IPAddress.Loopback, port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        internal static string ReadShared(string path)
        {
            // FileShare.ReadWrite allows opening a file that another process still has open for
            // writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The console's side: SimsServiceHost.Common's clients built by its Bootstrapper, in a domain configured with the host's addresses.
        /// </summary>
        public class ConsoleClient : MarshalByRefObject
        {
            /// <summary>
            /// As a MarshalByRefObject this runs inside the other domain; it builds the console's
            /// container from scratch there and returns plain strings across the boundary.
            /// </summary>
            public string[] Call(string dataStore)
            {
                var container = new UnityContainer();
                SimsServiceHost.Common.Bootstrapper.RegisterDependencies(container, dataStore);
                var subServiceManager = container.Resolve<ISubServiceManager>();
                return new[]
                {
                    subServiceManager.GetServices().Count().ToString(),
                    subServiceManager.AssemblyVersion(),
                    subServiceManager.FileStatusCheck().ToString()
                };
            }
        }
    }
}
