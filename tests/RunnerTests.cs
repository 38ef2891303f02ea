/*
 * Runs built test packages inside a ServiceRunner and talks to them by sending start and stop
 * events, then waiting for the ServiceMessage reports they send back, each parsed as JSON. The
 * first test follows a service package through start, stop and dispose. The second writes a school
 * configuration with Config and checks that the package starts with its password decrypted. Each
 * test instance gets its own temp folder, which Dispose removes.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SimsService.Events;
using SimsService.Package.Configuration.Events;
using SimsService.Package.Configuration.Models;
using SimsService.Package.Events;
using SimsService.Package.Models;
using SimsService.Package.Proxy.Models;
using SimsService.Runner;
using Xunit;

namespace SimsServicesManager.Tests
{
    public class RunnerTests : IDisposable
    {
        /// <summary>
        /// Milliseconds allowed for each wait on a loader or report message.
        /// </summary>
        private const int Timeout = 20000;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "ssm-runner-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void ServicePackageRunsInItsOwnDomainFromStartToDispose()
        {
            var packageFolder = Path.Combine(_folder, "Package");
            TestPackages.Build(packageFolder, TestPackages.ServicePackage);

            using (var runner = StartRunner(packageFolder, "test.package"))
            {
                runner.SendRemotely(new PackageStartEvent
                {
                    LocalDataFolder = packageFolder,
                    LogFolder = Path.Combine(_folder, "Logs"),
                    ProxySettings = new ProxySettings(),
                    SimsInstallations = JsonConvert.SerializeObject(new[] { new SimsInstallation { Uid = Guid.NewGuid(), SchoolName = "Green Lane" } })
                });
                // The Started report names the runner's application as Domain and lists the school
                // names from SimsInstallations as Detail.
                var started = Report(runner, "Started");
                Assert.Equal("test.package", (string)started["Domain"]);
                Assert.Equal(new[] { "Green Lane" }, started["Detail"].ToObject<string[]>());

                runner.SendRemotely(new PackageStopEvent());
                Assert.NotNull(Report(runner, "Stopped"));

                // A Disposed report follows the first Dispose; a repeat Dispose must not throw,
                // and sending after disposal throws InvalidOperationException.
                runner.Dispose();
                Assert.NotNull(Report(runner, "Disposed"));
                runner.Dispose();
                Assert.Throws<InvalidOperationException>(() => runner.SendRemotely(new PackageStopEvent()));
            }
        }

        [Fact]
        public void ConfigurationPackageStartsWithEachSchoolsDecryptedConfiguration()
        {
            var packageFolder = Path.Combine(_folder, "Package");
            TestPackages.Build(packageFolder, TestPackages.ConfigurationPackage);
            var uid = Guid.NewGuid();
            var configFile = Path.Combine(_folder, "test.configuration.package.Configuration.json");
            // Config.Set writes the school's settings to configFile; the event below carries the
            // file's contents as read back, not the object set here.
            new Config("test.configuration.package", configFile, packageFolder, typeof(TestConfig))
                .Set(new SchoolConfigModel { Uid = uid, Config = new TestConfig { Name = "Admin", Password = "secret" } });

            using (var runner = StartRunner(packageFolder, "test.configuration.package"))
            {
                // as the host reads the file: the password still encrypted
                runner.SendRemotely(new ConfigurationPackageStartEvent
                {
                    LocalDataFolder = packageFolder,
                    LogFolder = Path.Combine(_folder, "Logs"),
                    ProxySettings = new ProxySettings(),
                    SimsInstallations = "[]",
                    Configuration = JsonConvert.DeserializeObject<SchoolsConfigModel>(File.ReadAllText(configFile))
                });

                // Detail holds one entry per school in the configuration.
                var schools = Report(runner, "Started")["Detail"];
                Assert.Equal(uid, (Guid)schools.Single()["Uid"]);
                // The package reports the password as plain "secret", so it was decrypted on its
                // way in.
                Assert.Equal("secret", (string)schools.Single()["Password"]);
                // WaitForMessage finds no further Started report within 200 ms: one start gives
                // one report.
                Assert.Null(runner.Messaging.WaitForMessage<ServiceMessage>(m => m.Category == "Started", () => { }, 200));

                runner.Dispose();
                Assert.NotNull(Report(runner, "Disposed"));
            }
        }

        /// <summary>
        /// PostStartAction stores the LoaderStarted message it waits for; the assertion after Start
        /// fails unless that message arrived within Timeout by the time Start returned.
        /// </summary>
        private static ServiceRunner StartRunner(string folder, string name)
        {
            LoaderStarted loaderStarted = null;
            var runner = new ServiceRunner(new ServiceParameter
            {
                ApplicationBase = folder,
                ApplicationName = name,
                PostStartAction = r => loaderStarted = r.WaitForMessage<LoaderStarted>(() => { }, Timeout)
            });
            runner.Start();
            Assert.NotNull(loaderStarted);
            return runner;
        }

        /// <summary>
        /// Returns null when no report of that category arrives within Timeout, otherwise the
        /// message text parsed as a JSON object.
        /// </summary>
        private static JObject Report(ServiceRunner runner, string category)
        {
            var message = runner.Messaging.WaitForMessage<ServiceMessage>(m => m.Category == category, () => { }, Timeout);
            return message == null ? null : JObject.Parse(message.Message);
        }
    }
}
