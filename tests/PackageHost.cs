using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Microsoft.CSharp;
using SimsServiceHost;
using SimsServiceHost.Services;
using Unity;
using PackageServerStandIn = PackageServer.PackageServer;

namespace SimsServicesManager.Tests
{
    /// <summary>
    /// The host's container, built as HostFactory builds it, in a process of its own whose configuration points at a
    /// PackageServer stand-in serving the zips the tests build. Nothing licenses a package: Settings.xml has no school.
    /// A process, not an AppDomain: Mono 6.8 aborts building a Unity container in a new domain after some domain that
    /// built one has been unloaded, and the host unloads package domains.
    /// </summary>
    public sealed class PackageHost : IDisposable
    {
        private const string ClientSecret = "test-secret";

        public readonly string Root = Path.Combine(Path.GetTempPath(), "pkghost-" + Guid.NewGuid().ToString("N"));
        public readonly PackageServer.PackageServerSettings ServerSettings;
        private readonly PackageServerStandIn _server;
        private readonly Process _process;
        private readonly string _driver;
        /// <summary>
        /// A remoting proxy to the object living in the driver process.
        /// </summary>
        internal readonly HostInDomain Host;
        public readonly int ConfigurationPort = ConfigurationHubTests.FreePort();

        public PackageHost()
        {
            Directory.CreateDirectory(ServerFolder);
            var port = ConfigurationHubTests.FreePort();
            var prefix = $"http://127.0.0.1:{port}/";
            ServerSettings = new PackageServer.PackageServerSettings
            {
                Prefix = prefix, Folder = ServerFolder, ClientId = "ssm", ClientSecret = ClientSecret, Scopes = "ssm.packages", Container = "packages"
            };
            _server = new PackageServerStandIn(ServerSettings);
            _server.Start();

            var settings = new Dictionary<string, string>
            {
                ["packageServer"] = prefix + "packages/",
                ["IdentityServer.BaseUrl"] = prefix,
                ["IdentityServer.Scopes"] = "ssm.packages",
                ["ClientId"] = "ssm",
                ["ClientSecret"] = ClientSecret,
                ["SSMPackageModuleBlobService.BaseUrl"] = prefix,
                ["SSMPackageModuleBlobService.PackageDownload"] = "api/PackageDownload",
                ["PackageDownloadContainer"] = "packages",
                ["packagesJsonCacheInterval"] = "0",
                ["webConfigurationInterfacePort"] = ConfigurationPort.ToString(),
                ["messageHubName"] = "MessageHub",
                ["taskTimeout"] = "30000"
            };
            // The driver is written into the test bin folder, so its process finds the test
            // assembly and its references beside it. It is named after Root's folder, so each
            // PackageHost gets its own.
            _driver = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.GetFileName(Root) + ".exe");
            // "<exe>.config" is the driver's configuration file. The log file it names is the one
            // Log reads.
            File.WriteAllText(_driver + ".config", "<configuration><configSections><section name=\"log4net\" type=\"log4net.Config.Log4NetConfigurationSectionHandler, log4net\" /></configSections><appSettings>"
                + string.Concat(settings.Select(x => $"<add key=\"{x.Key}\" value=\"{x.Value}\" />"))
                + "</appSettings><log4net><appender name=\"File\" type=\"log4net.Appender.FileAppender\"><file value=\"" + Path.Combine(DataStore, "Logs", "servicehost.log")
                + "\" /><layout type=\"log4net.Layout.PatternLayout\"><conversionPattern value=\"%level %message %exception%newline\" /></layout></appender>"
                + "<root><level value=\"ALL\" /><appender-ref ref=\"File\" /></root></log4net></configuration>");
            // The driver marshals HostInDomain, so it references remoting and the test assembly.
            Build(Driver, _driver, new[] { "System.Runtime.Remoting.dll", typeof(PackageHost).Assembly.Location });

            var hostPort = ConfigurationHubTests.FreePort();
            // Standard input is redirected because the driver blocks reading it. Closing it in
            // Dispose lets Main return.
            _process = Process.Start(new ProcessStartInfo("mono", $"\"{_driver}\" {hostPort}") { UseShellExecute = false, RedirectStandardInput = true });
            // GetObject only makes a proxy. Calls fail with RemotingException until the driver has
            // registered its channel, so Build is retried for up to 60 s. Any other exception from
            // Build goes up at once.
            Host = (HostInDomain)Activator.GetObject(typeof(HostInDomain), $"tcp://127.0.0.1:{hostPort}/host");
            Xunit.Assert.True(WaitFor(() =>
            {
                try
                {
                    Host.Build(DataStore);
                    return true;
                }
                catch (System.Runtime.Remoting.RemotingException)
                {
                    return false;
                }
            }));
        }

        /// <summary>
        /// Compiled to an exe by Build. args[0] is the remoting port. Main returns once standard
        /// input is closed.
        /// </summary>
        private const string Driver = @"
public static class Driver
{
    public static void Main(string[] args)
    {
        System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel(new System.Runtime.Remoting.Channels.Tcp.TcpChannel(int.Parse(args[0])), false);
        System.Runtime.Remoting.RemotingServices.Marshal(new SimsServicesManager.Tests.PackageHost.HostInDomain(), ""host"");
        System.Console.In.ReadToEnd();
    }
}";

        public string ServerFolder => Path.Combine(Root, "server");

        public string DataStore => Path.Combine(Root, "data");

        /// <summary>
        /// Empty while no log has been written.
        /// </summary>
        public string Log => File.Exists(Path.Combine(DataStore, "Logs", "servicehost.log")) ? File.ReadAllText(Path.Combine(DataStore, "Logs", "servicehost.log")) : string.Empty;

        /// <summary>Puts a package zip in the server's folder: manifest.subservice and the given entries (name, bytes).</summary>
        public string Serve(string fullyQualifiedName, string type, string extraManifest, params Tuple<string, byte[]>[] entries)
        {
            var zip = Path.Combine(ServerFolder, fullyQualifiedName + ".1.0.0.0.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                // extraManifest is appended inside the object after Version, so it must be empty
                // or begin with a comma.
                var manifest = $"{{\"FullyQualifiedName\":\"{fullyQualifiedName}\",\"FriendlyName\":\"{fullyQualifiedName}\",\"Type\":\"{type}\","
                    + "\"Version\":{\"MajorVersion\":1,\"MajorVersionRevision\":0,\"MinorVersion\":0,\"MinorVersionRevision\":0}" + extraManifest + "}";
                // The manifest is always the first entry.
                foreach (var entry in new[] { Tuple.Create("manifest.subservice", System.Text.Encoding.UTF8.GetBytes(manifest)) }.Concat(entries))
                {
                    using (var stream = archive.CreateEntry(entry.Item1).Open())
                    {
                        stream.Write(entry.Item2, 0, entry.Item2.Length);
                    }
                }
            }

            return fullyQualifiedName + ".1.0.0.0";
        }

        /// <summary>Compiles a package assembly against the given assemblies of the test folder; returns it and them as zip entries under the folder.</summary>
        public static Tuple<string, byte[]>[] Assembly(string source, params string[] references)
        {
            // An empty folder puts the entries at the zip's root.
            return Compile(string.Empty, "TestPackage", source, references);
        }

        public static Tuple<string, byte[]>[] Compile(string folder, string name, string source, params string[] references)
        {
            // A new temporary folder for each compile, so the same name can be compiled again. It
            // is deleted once the bytes are read.
            var output = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), name + ".dll");
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            var binFolder = AppDomain.CurrentDomain.BaseDirectory;
            Build(source, output, references.Select(x => Path.Combine(binFolder, x)));
            // folder is prefixed as it stands, so it must end with a separator: "lib/" gives
            // "lib/TestPackage.dll". Each reference is taken from the test bin folder and shipped
            // beside the assembly.
            var entries = new[] { Tuple.Create(folder + name + ".dll", File.ReadAllBytes(output)) }
                .Concat(references.Select(x => Tuple.Create(folder + x, File.ReadAllBytes(Path.Combine(binFolder, x))))).ToArray();
            Directory.Delete(Path.GetDirectoryName(output), true);
            return entries;
        }

        private static void Build(string source, string output, IEnumerable<string> references)
        {
            var parameters = new CompilerParameters(new[] { "System.dll", "System.Core.dll", "System.ComponentModel.DataAnnotations.dll" }.Concat(references).ToArray(), output)
            {
                // An output ending in ".exe" builds an executable. Anything else builds a library.
                GenerateExecutable = output.EndsWith(".exe")
            };
            using (var compiler = new CSharpCodeProvider())
            {
                var result = compiler.CompileAssemblyFromSource(parameters, source);
                if (result.Errors.HasErrors)
                {
                    throw new InvalidOperationException(string.Join(Environment.NewLine, result.Errors.Cast<CompilerError>()));
                }
            }
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 60000)
        {
            // The condition is always tried at least once. Polling every 200 ms, the default 60000
            // ms allows about 300 tries.
            var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }

                Thread.Sleep(200);
            }

            return true;
        }

        public void Dispose()
        {
            try
            {
                // The finally ends the process and removes the files even if Stop throws.
                Host.Stop();
            }
            finally
            {
                _process.StandardInput.Close();
                // The driver gets 30 s to return after its input closes, then is killed.
                if (!_process.WaitForExit(30000))
                {
                    _process.Kill();
                }

                _server.Dispose();
                // The driver files sit in the bin folder, outside Root, so they are deleted one by
                // one.
                File.Delete(_driver);
                File.Delete(_driver + ".config");
                try
                {
                    Directory.Delete(Root, true);
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>The host process's side: the container HostFactory builds, the SubServiceManager the console's Install reaches, and the host.</summary>
        public class HostInDomain : MarshalByRefObject
        {
            private IUnityContainer _container;

            public void Build(string dataStore)
            {
                // Each call starts from a new container.
                _container = new UnityContainer();
                SimsServiceHost.Common.Bootstrapper.RegisterDependencies(_container, dataStore);
                SimsServiceHost.CassiniWebAdapter.Bootstrapper.RegisterDependencies(_container);
                Bootstrapper.RegisterDependencies(_container);
                var fileSystem = _container.Resolve<SimsServiceHost.Common.FileSystem.Interfaces.IFileSystemProvider>();
                fileSystem.CreateIfNotExists();
                fileSystem.CreatePackageRootFolderIfNotExists();
                _container.Resolve<SimsServiceHost.Common.FileSystem.Interfaces.ISettingsFileGenerator>().CreateSettingsFile();
            }

            /// <summary>The console's Install action calls this through the WCF client.</summary>
            public void InstallThroughSubServiceManager(string versionQualifiedNames)
            {
                _container.Resolve<SubServiceManager>().Install(versionQualifiedNames);
            }

            public void Install(string versionQualifiedName)
            {
                _container.Resolve<IHost>().Install(versionQualifiedName, false);
            }

            /// <summary>The services the dashboard lists, as "fqn:Status".</summary>
            public string[] Services()
            {
                return _container.Resolve<SubServiceManager>().GetServices().Select(x => x.FullyQualifiedName + ":" + x.Status).ToArray();
            }

            public void Reset()
            {
                _container.Resolve<SubServiceManager>().Reset();
            }

            public void Stop()
            {
                _container.Resolve<IHost>().Stop();
            }

            public override object InitializeLifetimeService()
            {
                // A null lease keeps the marshalled object alive for the life of the process
                // rather than letting it expire after the default lease.
                return null;
            }
        }
    }
}
