/*
 * Starts the service host as a separate process against a temporary install and data store, then
 * drives it through a console-side client, the configuration sites' HTTP endpoints, the SignalR
 * message hub and the host's log file. The fixture constructor does all setup in a fixed order. It
 * copies the built host and rewrites its config with fresh ports and the package server's
 * settings. It lays out three packages and a served zip, writes the settings file and one school
 * in-process, then starts the process and waits for its start log line. Every test in
 * PackageHostTests shares that one running host, so saved schedules and installs carry across
 * tests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNet.SignalR.Client;
using SimsService.Shared.Implementation;
using SimsServiceHost.Common.Configuration;
using SimsServiceHost.Common.Configuration.Interfaces;
using SimsServiceHost.Common.FileSystem.Interfaces;
using SimsServiceHost.Common.Models;
using SimsServiceHost.Common.Services;
using SimsServiceHost.Common.Services.Model;
using Unity;
using Xunit;

namespace SimsServicesManager.Tests
{
    /// <summary>
    /// The service program, started as the README says in a process of its own (Mono 6.8 aborts building a Unity
    /// container in a new domain once a domain that built one was unloaded), on a data store whose Packages folder
    /// holds a "Service" package, a configurable "SimsService" package with its configuration site, that site again in a
    /// package that cannot load, and an empty Tools
    /// folder (its tools removed by hand); the one school, on a SQL Server stand-in, licenses neither. A PackageServer
    /// stand-in serves the "Service" package again.
    /// </summary>
    public class PackageHostFixture : IDisposable
    {
        /// <summary>
        /// Package folder names double as each manifest's FullyQualifiedName (see LayPackage), so
        /// tests match listed services against these constants.
        /// </summary>
        public const string ServiceName = "test.service";
        public const string SimsServiceName = "test.configuration.package";
        public const string UnloadableName = "test.unloadable";

        /// <summary>
        /// Compiled into the configuration site folder; the Password property carries the Encryptor
        /// JSON converter and the Obscure attribute, so its value is serialized through Encryptor
        /// while Name is written as is.
        /// </summary>
        private const string ConfigModel = @"
using Newtonsoft.Json;
using SimsService.Package.Configuration.Models.JsonConverters;
using SimsService.Package.Configuration.Models;
using SimsService.Package.Configuration.ObscureObject.Attributes;
[assembly: SimsService.Service]
public class TestConfig : ConfigModel
{
    public string Name { get; set; }
    [JsonConverter(typeof(Encryptor))]
    [Obscure]
    public string Password { get; set; }
}";

        /// <summary>
        /// A fresh GUID in "N" form (32 hex digits, no dashes) keeps this fixture's tree apart from
        /// other runs; Dispose deletes the whole tree.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "ssm-packages-" + Guid.NewGuid().ToString("N"));
        public readonly string DataStore;
        /// <summary>
        /// Written into the host config as webConfigurationInterfacePort, so tests reach the
        /// configuration sites and the message hub on this port.
        /// </summary>
        public readonly int HubPort = ConfigurationHubTests.FreePort();
        private readonly SqlServerStandIn _sql = new SqlServerStandIn();
        private readonly Process _service;
        private readonly PackageServer.PackageServer _server;

        public PackageHostFixture()
        {
            // Everything the fixture creates lives under Root: install holds the host copy, data
            // the store, server the served zips.
            DataStore = Path.Combine(Root, "data");
            var install = Path.Combine(ServiceHostTests.RepositoryRoot(), "out");
            var hostFolder = Path.Combine(Root, "install", "SimsServiceHost");
            Directory.CreateDirectory(Path.Combine(hostFolder, "ManagementSite"));
            // Only top-level files are copied because GetFiles is not recursive; swapping the out
            // prefix for Root/install keeps each file's relative place, e.g.
            // out/SimsServiceHost/x.dll lands in install/SimsServiceHost/x.dll.
            foreach (var file in Directory.GetFiles(install).Concat(Directory.GetFiles(Path.Combine(install, "SimsServiceHost"))))
            {
                File.Copy(file, file.Replace(install, Path.Combine(Root, "install")));
            }

            var hostConfig = Path.Combine(hostFolder, "SimsServiceHost.config");
            var config = XDocument.Load(hostConfig);
            // Indexing by key means every key the loops below touch must already exist in
            // appSettings, or the indexer throws KeyNotFoundException; a duplicated key makes
            // ToDictionary throw instead.
            var appSettings = config.Root.Element("appSettings").Elements("add").ToDictionary(x => (string)x.Attribute("key"));
            foreach (var key in ServiceHostTests.AddressKeys)
            {
                // Each address key gets its own port so no two endpoints collide.
                appSettings[key].SetAttributeValue("value", $"net.tcp://localhost:{ConfigurationHubTests.FreePort()}/SimsServiceHost/{key}");
            }

            appSettings["webInterfacePort"].SetAttributeValue("value", ConfigurationHubTests.FreePort());
            appSettings["webConfigurationInterfacePort"].SetAttributeValue("value", HubPort);
            var server = new PackageServer.PackageServerSettings
            {
                Prefix = $"http://127.0.0.1:{ConfigurationHubTests.FreePort()}/", Folder = Path.Combine(Root, "server"), ClientId = "ssm", ClientSecret = "test-secret", Scopes = "ssm.packages", Container = "packages"
            };
            // Points the host's package download and token request at the local PackageServer with
            // the same client id, secret, scopes and container the server was given, so the two
            // agree on credentials.
            foreach (var setting in new Dictionary<string, string>
            {
                ["packageServer"] = server.Prefix + "packages/", ["IdentityServer.BaseUrl"] = server.Prefix, ["IdentityServer.Scopes"] = server.Scopes, ["ClientId"] = server.ClientId,
                ["ClientSecret"] = server.ClientSecret, ["SSMPackageModuleBlobService.BaseUrl"] = server.Prefix, ["SSMPackageModuleBlobService.PackageDownload"] = "api/PackageDownload",
                ["PackageDownloadContainer"] = server.Container
            })
            {
                appSettings[setting.Key].SetAttributeValue("value", setting.Value);
            }

            config.Save(hostConfig);

            var services = Path.Combine(DataStore, "Packages", "Services");
            Directory.CreateDirectory(Path.Combine(DataStore, "Packages", "Tools"));
            LayPackage(Path.Combine(services, ServiceName), "Service", TestPackages.HostedService, "SimsService.Shared.dll");
            Directory.CreateDirectory(server.Folder);
            ZipFile.CreateFromDirectory(Path.Combine(services, ServiceName), Path.Combine(server.Folder, ServiceName + ".1.0.0.0.zip"));
            _server = new PackageServer.PackageServer(server);
            _server.Start();
            var simsService = Path.Combine(services, SimsServiceName);
            LayPackage(simsService, "SimsService", TestPackages.ConfigurationPackage);
            var site = Path.Combine(simsService, "SimsServiceConfiguration");
            // Builds ConfigModel into the site folder; the site's host assemblies and views are
            // then copied beside it from the test's own bin folder.
            TestPackages.Build(site, ConfigModel);
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var file in new[] { "SimsService.Package.Configuration.Host.dll", "Nancy.dll", "HttpSys.dll" })
            {
                File.Copy(Path.Combine(bin, file), Path.Combine(site, file));
            }

            Directory.CreateDirectory(Path.Combine(site, "Views"));
            foreach (var view in Directory.GetFiles(Path.Combine(bin, "Views")))
            {
                File.Copy(view, Path.Combine(site, "Views", Path.GetFileName(view)));
            }

            // the same site beside a service assembly that holds no loader: its load fails once the site has started
            var unloadable = Path.Combine(services, UnloadableName);
            LayPackage(unloadable, "SimsService", "[assembly: SimsService.Service] public class NoLoader { }", "SimsService.dll");
            // File.Copy does not create directories, so the target site folder and its Views
            // subfolder are made first; the recursive copy then maps each path by swapping the
            // package folder prefix.
            Directory.CreateDirectory(Path.Combine(unloadable, "SimsServiceConfiguration", "Views"));
            foreach (var file in Directory.GetFiles(site, "*", SearchOption.AllDirectories))
            {
                File.Copy(file, file.Replace(simsService, unloadable));
            }

            // An in-process container writes the settings file and registers the one school before
            // the host process starts, and is disposed at the end of setup.
            using (var container = new UnityContainer())
            {
                SimsServiceHost.Common.Bootstrapper.RegisterDependencies(container, DataStore);
                SimsServiceHost.CassiniWebAdapter.Bootstrapper.RegisterDependencies(container);
                SimsServiceHost.Bootstrapper.RegisterDependencies(container);
                container.Resolve<ISettingsFileGenerator>().CreateSettingsFile();
                // The school's id is Guid.Empty; IsValid must hold, so a rejected school fails
                // setup here rather than inside a test.
                Assert.True(container.Resolve<ISchoolService>().SetSchool(new School(Guid.Empty, "Greenfield", _sql.Server, "SIMS", "sims_ssm", "StandIn-School1")).IsValid);
            }

            _service = ServiceHostTests.StartService(Path.Combine(Root, "install"), DataStore);
            // Waits up to 120 s for the host to log that it is starting its packages. A
            // constructor that throws leaves no fixture object to dispose, so Dispose runs here
            // first to stop the process and remove the temp tree.
            if (!SpinWait.SpinUntil(() => Log.Contains("Starting sub-services"), 120000))
            {
                Dispose();
                throw new TimeoutException("The service did not start its packages");
            }

            // The client takes serviceBaseAddress from the edited config, so it targets the
            // address the host was configured with.
            Console = new ConsoleClient(DataStore, appSettings["serviceBaseAddress"].Attribute("value").Value);
        }

        public ConsoleClient Console { get; }

        /// <summary>
        /// Empty until the host has written its log; tests poll this through SpinWait.
        /// </summary>
        public string Log => File.Exists(LogFile) ? ServiceHostTests.ReadShared(LogFile) : string.Empty;

        private string LogFile => Path.Combine(DataStore, "Logs", "servicehost.log");

        public void Dispose()
        {
            // The host process is stopped before the SQL and package servers are disposed and
            // before its files are deleted; an IOException from the delete is ignored so teardown
            // still completes.
            ServiceHostTests.StopService(_service);
            _service.Dispose();
            _sql.Dispose();
            _server.Dispose();
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }

        private static void LayPackage(string folder, string type, string source, params string[] framework)
        {
            TestPackages.Build(folder, source, framework);
            File.WriteAllText(Path.Combine(folder, "manifest.subservice"), "{\"FullyQualifiedName\": \"" + Path.GetFileName(folder) + "\", \"FriendlyName\": \"Test\", \"Type\": \"" + type
                + "\", \"Version\": {\"MajorVersion\": 1, \"MajorVersionRevision\": 0, \"MinorVersion\": 0, \"MinorVersionRevision\": 0}}");
        }

        /// <summary>
        /// The console's side: SimsServiceHost.Common's client built by its Bootstrapper, with the host's address.
        /// </summary>
        public class ConsoleClient
        {
            private readonly ISubServiceManager _subServiceManager;

            public ConsoleClient(string dataStore, string serviceBaseAddress)
            {
                var container = new UnityContainer();
                SimsServiceHost.Common.Bootstrapper.RegisterDependencies(container, dataStore);
                // Registered after the Bootstrapper so this instance replaces its
                // IConfigurationSettings for the ISubServiceManager resolved next.
                container.RegisterInstance<IConfigurationSettings>(new HostAddress(serviceBaseAddress));
                _subServiceManager = container.Resolve<ISubServiceManager>();
            }

            /// <summary>
            /// Each entry is "name status", sorted so tests can compare whole lists; with the three
            /// packages here the order is test.configuration.package, test.service,
            /// test.unloadable.
            /// </summary>
            public string[] Services() => _subServiceManager.GetServices().Select(x => x.FullyQualifiedName + " " + x.Status).OrderBy(x => x).ToArray();

            /// <summary>
            /// True when the start request came back without errors, which does not by itself mean
            /// the package runs.
            /// </summary>
            public bool Start(string fullyQualifiedName) => _subServiceManager.Start(fullyQualifiedName).ErrorResults.IsValid;

            public bool SaveProxySettings() =>
                _subServiceManager.SaveProxySettings(new ProxySettings { UseProxySettings = true, ProxyServerName = "proxy.local", ProxyPort = 3128 }).IsValid;

            public bool SaveSchedule(DateTime at) => _subServiceManager.SavePackageAutoInstallAndUpdateSettings(
                new PackageAutoInstallAndUpdateSettings { AutoInstall = true, AutoUpdate = true, UpdatesAtHour = at.Hour, UpdatesAtMinutes = at.Minute }).IsValid;

            public void Install(string versionQualifiedNames) => _subServiceManager.Install(versionQualifiedNames);

            /// <summary>
            /// Index 0 is the number of auto-updates, index 1 the number of auto-update errors.
            /// </summary>
            public int[] Counters() => new[] { _subServiceManager.NumberOfAutoUpdates(), _subServiceManager.NumberOfAutoUpdateErrors() };
        }

        /// <summary>
        /// Answers serviceBaseAddress from its constructor argument and any other key from
        /// ConfigurationSettings. The new indexer only hides the base one, but listing
        /// IConfigurationSettings again re-maps the interface to it, so callers going through the
        /// interface see this indexer.
        /// </summary>
        private class HostAddress : ConfigurationSettings, IConfigurationSettings
        {
            private readonly string _serviceBaseAddress;

            public HostAddress(string serviceBaseAddress)
            {
                _serviceBaseAddress = serviceBaseAddress;
            }

            public new string this[string key] => key == "serviceBaseAddress" ? _serviceBaseAddress : base[key];
        }
    }

    public class PackageHostTests : IClassFixture<PackageHostFixture>
    {
        private readonly PackageHostFixture _host;

        public PackageHostTests(PackageHostFixture host)
        {
            _host = host;
        }

        [Fact]
        public void PackagesAreLoadedButNotStartedWithoutALicence()
        {
            // In the order Services() sorts them: both loaded packages are held at
            // NotReadySchoolNotLicensedForPackage because the school licenses neither, and the
            // package without a loader is Unloaded.
            var notLicensed = new[] { PackageHostFixture.SimsServiceName, PackageHostFixture.ServiceName }.Select(x => x + " NotReadySchoolNotLicensedForPackage");
            var listed = notLicensed.Concat(new[] { PackageHostFixture.UnloadableName + " Unloaded" });
            Assert.Equal(listed, _host.Console.Services());

            // The start requests succeed, yet the listing afterwards is unchanged: without a
            // licence neither package leaves its not-ready state.
            Assert.True(_host.Console.Start(PackageHostFixture.ServiceName));
            Assert.True(_host.Console.Start(PackageHostFixture.SimsServiceName));
            Assert.True(_host.Console.SaveProxySettings());
            Assert.Equal(listed, _host.Console.Services());
            // Saving proxy settings must not make the host log a failed hand-off to packages, a
            // licence check or a TDS error.
            Assert.DoesNotContain("Failed to pass proxy settings", _host.Log);
            Assert.DoesNotContain("checking the licence", _host.Log);
            Assert.DoesNotContain("does not support TDS", _host.Log);
        }

        [Fact]
        public void APackageThatFailsToLoadClosesTheConfigurationSiteItStarted()
        {
            var site = $"http://localhost:{_host.HubPort}/Configuration/{PackageHostFixture.UnloadableName}/";
            // The host logged the failed load at startup, and the site opened for this package no
            // longer answers with 200.
            Assert.Contains($"Error loading service {PackageHostFixture.UnloadableName}.", _host.Log);
            Assert.NotEqual(HttpStatusCode.OK, ConfigurationSiteFixture.Request(site).Item1);

            // the dashboard's Start loads it again, and fails again
            Assert.False(_host.Console.Start(PackageHostFixture.UnloadableName));
            Assert.NotEqual(HttpStatusCode.OK, ConfigurationSiteFixture.Request(site).Item1);
        }

        [Fact]
        public async Task ConfigurationSiteSaveReachesTheHubsClients()
        {
            var site = $"http://localhost:{_host.HubPort}/Configuration/{PackageHostFixture.SimsServiceName}/";
            // The site can come up after the host's start log line, so it is polled for up to 60
            // s.
            Assert.True(SpinWait.SpinUntil(() => ConfigurationSiteFixture.Request(site).Item1 == HttpStatusCode.OK, 60000));
            using (var console = new HubConnection($"http://localhost:{_host.HubPort}/MessageHub"))
            using (var received = new BlockingCollection<string>())
            {
                // The handler is attached before Start so no message sent after the connection
                // opens is missed; each one goes into the blocking collection.
                console.CreateHubProxy("ConfigurationHub").On<string>("addMessage", received.Add);
                await ConfigurationHubTests.Within(console.Start());

                foreach (var name in new[] { "Main", "Other" })
                {
                    // Each form post to Save must push exactly one addMessage carrying the
                    // package's name; two saves in a row check that this repeats.
                    Assert.Equal(HttpStatusCode.OK, ConfigurationSiteFixture.Request(site + "Save", $"Name={name}&Password=secret").Item1);
                    Assert.True(received.TryTake(out var message, 20000));
                    Assert.Equal(PackageHostFixture.SimsServiceName, message);
                }
            }

            // the host still reads its settings: an install from the console completes and restarts the host
            Func<int> starts = () => _host.Log.Split(new[] { "Starting sub-services" }, StringSplitOptions.None).Length;
            var before = starts();
            // The version-qualified name matches the served test.service.1.0.0.0.zip.
            _host.Console.Install(PackageHostFixture.ServiceName + ".1.0.0.0");
            Assert.True(SpinWait.SpinUntil(() => starts() > before, 120000), _host.Log);
            Assert.Contains("Completed upgrade of test.service.1.0.0.0.", _host.Log);
            // After the restart the reinstalled package is listed again, still unlicensed.
            Assert.True(SpinWait.SpinUntil(() => _host.Console.Services().Contains(PackageHostFixture.ServiceName + " NotReadySchoolNotLicensedForPackage"), 60000));
        }

        [Fact]
        public void SavedScheduleRunsTheAutoInstallAndUpdateAtItsMinute()
        {
            SpinWait.SpinUntil(() => DateTime.Now.Second < 55); // saved within the minute before the one it names
            // At 10:14:20 this gives at = 10:15:20, so the saved schedule is 10:15; waiting for a
            // second below 55 keeps that minute at least 5 s ahead of the save.
            var at = DateTime.Now.AddMinutes(1);
            Assert.True(_host.Console.SaveSchedule(at));
            Assert.DoesNotContain("Scheduled package install and update started", _host.Log);

            // nothing is licensed, so the run installs nothing and the dashboard's counters stay at nought
            Assert.True(SpinWait.SpinUntil(() => _host.Log.Contains("Scheduled package install and update started"), 75000));
            // at minus its seconds is the start of the scheduled minute; with at = 10:15:20 the
            // run must not be seen before 10:14:59, allowing one second of slack.
            Assert.True(DateTime.Now.AddSeconds(1) >= at.AddSeconds(-at.Second));
            Assert.DoesNotContain("Scheduled package install and update failed", _host.Log);
            // Both counters, auto-updates and their errors, must read zero after the run.
            Assert.Equal(new[] { 0, 0 }, _host.Console.Counters());
        }
    }
}
