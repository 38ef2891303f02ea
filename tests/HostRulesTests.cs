using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using SimsService.Shared.Implementation;
using SimsService.Shared.SDK;
using SimsServiceHost;
using SimsServiceHost.Common.Configuration;
using SimsServiceHost.Common.Crypto;
using SimsServiceHost.Common.Enums;
using SimsServiceHost.Common.FileSystem;
using SimsServiceHost.Common.Models;
using SimsServiceHost.Common.Services.Model;
using SimsServiceHost.Databases;
using SimsServiceHost.InternalServices.Implementaton;
using SimsServiceHost.Loader.Models;
using SimsServiceHost.Packages.Discovery.Interfaces;
using SimsServiceHost.Packages.Executers.Interfaces;
using Xunit;
using Version = SimsServiceHost.Common.Version;

namespace SimsServicesManager.Tests
{
    public class HostRulesTests : IDisposable
    {
        private readonly string _dataStore = Path.Combine(Path.GetTempPath(), "ssm-host-" + Guid.NewGuid().ToString("N"));
        private readonly ConfigurationSettings _configurationSettings;
        private readonly FileSystemProvider _fileSystem;
        private readonly TestLogger _logger = new TestLogger();

        public HostRulesTests()
        {
            Directory.CreateDirectory(_dataStore);
            _configurationSettings = new ConfigurationSettings { DataStoreLocation = _dataStore };
            _fileSystem = new FileSystemProvider(_configurationSettings);
        }

        public void Dispose()
        {
            Directory.Delete(_dataStore, true);
        }

        [Fact]
        public void SettingsFileStatusTellsAMissingUnwritableOrMalformedFile()
        {
            var validator = new SettingsFileValidator(_fileSystem, new FileProvider(), _logger);
            Assert.Equal(SettingsFileStatus.FileMissing, validator.FileStatusCheck());

            new SettingsFileGenerator(_fileSystem, new FileProvider(), _logger).CreateSettingsFile();
            AddSchool(1, new XElement("FmsClientForAgora", new XElement("CertificateThumbprint", "AB")));
            Assert.Equal(SettingsFileStatus.NoErrors, validator.FileStatusCheck());

            using (new FileStream(_fileSystem.SettingsFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Assert.Equal(SettingsFileStatus.FileWriteError, validator.FileStatusCheck());
            }

            var document = XDocument.Load(_fileSystem.SettingsFilePath);
            document.Root.Element("Schools").Element("School").Attribute("uid").Remove();
            document.Save(_fileSystem.SettingsFilePath);
            Assert.Equal(SettingsFileStatus.SchemaValidationCheckError, validator.FileStatusCheck());

            File.WriteAllText(_fileSystem.SettingsFilePath, "<SIMSServicesManagerSettingsRoot>");
            Assert.Equal(SettingsFileStatus.SchemaValidationCheckError, validator.FileStatusCheck());
        }

        [Fact]
        public void StoppedPackageWhoseSchoolsDoNotLicenseItIsListedAsNotLicensed()
        {
            // the school's server answers, but holds no SIMS database that licenses anything
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            server.BeginAcceptTcpClient(Refuse, server);
            new SettingsFileGenerator(_fileSystem, new FileProvider(), _logger).CreateSettingsFile();
            AddSchool(((IPEndPoint)server.LocalEndpoint).Port);
            var crypto = new CryptoProvider();
            var settings = new SimsInstallationSettingsService(new SimsInstallationSettingsProvider(_configurationSettings, _logger, crypto, crypto));
            var licenseService = new LicenseService(
                new LicenseInformationProvider(new SqlConnectionStringFactory(_configurationSettings), new SimsDataProvider(), _logger), _logger);
            var package = new InstalledPackage
            {
                Manifest = new PackageManifest { FullyQualifiedName = "test.service", FriendlyName = "Test", Type = "Service", Version = new Version(1, 0, 0, 0) }
            };
            var host = new Host(_logger, _configurationSettings, new OnePackageDiscovery(package), new StubExecuterFactory(), null, null,
                _fileSystem, null, settings, null, licenseService, null, null, null);

            Assert.True(host.Load("test.service").IsValid);

            var service = host.GetServices().Single();
            Assert.Equal(SubServiceStatus.NotReadySchoolNotLicensedForPackage, service.Status);
            Assert.Contains(_logger.Errors, x => x.Contains("checking the licence of test.service failed"));
            server.Stop();
        }

        [Fact]
        public void RestartFlagIsKeptInSettingsWithoutDroppingWhatItDoesNotModel()
        {
            new SettingsFileGenerator(_fileSystem, new FileProvider(), _logger).CreateSettingsFile();
            AddSchool(1, new XElement("Multiview", new XElement("BatchSize", 10)));
            var crypto = new CryptoProvider();
            var settings = new SimsInstallationSettingsService(new SimsInstallationSettingsProvider(_configurationSettings, _logger, crypto, crypto));
            Assert.False(settings.GetRestartServicesFlag());

            settings.SetRestartServicesFlag(true);

            Assert.True(settings.GetRestartServicesFlag());
            Assert.Equal("10", (string)XDocument.Load(_fileSystem.SettingsFilePath).Descendants("BatchSize").Single());
            Assert.Equal(SettingsFileStatus.NoErrors, new SettingsFileValidator(_fileSystem, new FileProvider(), _logger).FileStatusCheck());

            // each read and write of Settings.xml reuses its XML serializers rather than generating a new assembly
            Func<int> generated = () => AppDomain.CurrentDomain.GetAssemblies().Count(a => a.GetName().Name == "Microsoft.GeneratedCode");
            var before = generated();
            for (var i = 0; i < 10; i++)
            {
                settings.SetRestartServicesFlag(i % 2 == 0);
                Assert.Equal(i % 2 == 0, settings.GetRestartServicesFlag());
            }
            Assert.InRange(generated() - before, 0, 5);
        }

        private static void Refuse(IAsyncResult result)
        {
            var server = (TcpListener)result.AsyncState;
            try
            {
                server.EndAcceptTcpClient(result).Close();
                server.BeginAcceptTcpClient(Refuse, server);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void AddSchool(int port, params XElement[] additionalSettings)
        {
            var document = XDocument.Load(_fileSystem.SettingsFilePath);
            var school = new School(Guid.NewGuid(), "Closed School", "127.0.0.1," + port, "SIMS", "sa", "secret").ToXml();
            school.Add(additionalSettings);
            document.Root.Add(new XElement("Schools", school));
            document.Save(_fileSystem.SettingsFilePath);
        }

        private class OnePackageDiscovery : IPackageDiscovery
        {
            private readonly InstalledPackage _package;

            public OnePackageDiscovery(InstalledPackage package)
            {
                _package = package;
            }

            public IEnumerable<InstalledPackage> GetInstalledPackages() => new[] { _package };

            public InstalledPackage GetInstalledPackage(string fullyQualifiedName) => _package.Manifest.FullyQualifiedName == fullyQualifiedName ? _package : null;

            public IEnumerable<AvailablePackagesWithSchoolSimsVersionCheck> GetPackagesLicensedToAnySchool() => throw new NotSupportedException();
        }

        private class StubExecuterFactory : IPackageExecuterFactory
        {
            public IPackageExecuter Create(InstalledPackage installedPackage, ILogger logger) => new LoadedExecuter(installedPackage);
        }

        /// <summary>
        /// An executer whose package loads and waits to be started.
        /// </summary>
        private class LoadedExecuter : IPackageExecuter
        {
            public LoadedExecuter(InstalledPackage package)
            {
                Package = package;
                Status = SubServiceStatus.Unloaded;
            }

            public InstalledPackage Package { get; }

            public SubServiceStatus Status { get; private set; }

            public Version MinimumSimsVersion => null;

            public Version MaximumSimsVersion => null;

            public SubServiceStatusWithErrors Load()
            {
                Status = SubServiceStatus.Stopped;
                return new SubServiceStatusWithErrors { SubServiceStatus = Status, ErrorResults = new ValidationResult(Enumerable.Empty<ValidationError>()) };
            }

            public SubServiceStatusWithErrors Start() => throw new NotSupportedException();

            public SubServiceStatusWithErrors Stop() => throw new NotSupportedException();

            public SubServiceStatusWithErrors Unload() => throw new NotSupportedException();

            public void SetProxySettings(ProxySettings proxySettings) => throw new NotSupportedException();
        }
    }
}
