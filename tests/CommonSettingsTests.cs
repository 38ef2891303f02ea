/*
 * Exercises the settings file kept in a temporary data store. It covers creating the file with the
 * default update schedule, saving proxy and database-update credentials encrypted and reading them
 * back, the cryptography provider, the four-part Version type and the package root folder reset.
 * Each test instance gets its own data store folder, which the constructor creates and Dispose
 * deletes. The file system provider, the settings file generator and the providers are all built
 * on that folder. The proxy and database tests create the settings file first, except the one that
 * checks a missing file is created on read.
 */
using System;
using System.IO;
using System.Xml.Linq;
using SimsService.Shared.Implementation;
using SimsServiceHost.Common.Configuration;
using SimsServiceHost.Common.Crypto;
using SimsServiceHost.Common.DatabaseUpdate;
using SimsServiceHost.Common.FileSystem;
using SimsServiceHost.Common.Models;
using SimsServiceHost.Common.Proxy;
using Xunit;
using Version = SimsServiceHost.Common.Version;

namespace SimsServicesManager.Tests
{
    public class CommonSettingsTests : IDisposable
    {
        private readonly string _dataStore = Path.Combine(Path.GetTempPath(), "ssm-tests-" + Guid.NewGuid().ToString("N"));
        private readonly FileSystemProvider _fileSystem;
        private readonly SettingsFileGenerator _generator;
        private readonly CryptoProvider _crypto = new CryptoProvider();
        private readonly TestLogger _logger = new TestLogger();

        public CommonSettingsTests()
        {
            Directory.CreateDirectory(_dataStore);
            _fileSystem = new FileSystemProvider(new ConfigurationSettings { DataStoreLocation = _dataStore });
            // The generator writes through the same file system provider, so it targets the
            // settings file in this test's data store.
            _generator = new SettingsFileGenerator(_fileSystem, new FileProvider(), _logger);
        }

        public void Dispose()
        {
            Directory.Delete(_dataStore, true);
        }

        [Fact]
        public void SettingsFileIsCreatedOnceWithTheDefaultSchedule()
        {
            Assert.True(_generator.CreateSettingsFile());
            var schedule = XDocument.Load(_fileSystem.SettingsFilePath).Root.Element("PackageAutoInstallAndUpdate");
            Assert.Equal("2", schedule.Element("UpdatesAtHour").Value);
            Assert.Equal("true", schedule.Element("AutoInstall").Value);

            // After the hour is changed to 5 and saved, a second CreateSettingsFile still reports
            // success and leaves the edited value in place rather than restoring the default.
            schedule.Element("UpdatesAtHour").Value = "5";
            schedule.Document.Save(_fileSystem.SettingsFilePath);
            Assert.True(_generator.CreateSettingsFile());
            Assert.Contains("<UpdatesAtHour>5</UpdatesAtHour>", File.ReadAllText(_fileSystem.SettingsFilePath));
        }

        [Fact]
        public void ProxyIsSavedWithEncryptedCredentialsReadBackAndRemoved()
        {
            _generator.CreateSettingsFile();
            // The same CryptoProvider instance is passed for both crypto arguments of the
            // provider.
            IProxyProvider proxy = new ProxyProvider(_logger, new ProxySetter(_logger), _fileSystem, _generator, _crypto, _crypto);
            var saved = new ProxySettings { UseProxySettings = true, ProxyServerName = "proxy.school", ProxyPort = 8080, ProxyUsername = "bob", ProxyPassword = "secret" };

            Assert.True(proxy.Save(saved).IsValid);

            // Neither credential appears as plain text in the saved file. The user name is
            // searched as >bob< so that it only matches a whole element value.
            var text = File.ReadAllText(_fileSystem.SettingsFilePath);
            Assert.DoesNotContain("secret", text);
            Assert.DoesNotContain(">bob<", text);
            var read = proxy.Get();
            Assert.Equal("proxy.school", read.ProxyServerName);
            Assert.Equal(8080, read.ProxyPort);
            Assert.Equal("bob", read.ProxyUsername);
            Assert.Equal("secret", read.ProxyPassword);

            // Saving with UseProxySettings false removes the whole ProxySettings element rather
            // than writing empty values.
            Assert.True(proxy.Save(new ProxySettings { UseProxySettings = false }).IsValid);
            Assert.Null(XDocument.Load(_fileSystem.SettingsFilePath).Root.Element("ProxySettings"));
        }

        [Fact]
        public void PlainProxyCredentialsWithABlankPasswordAreReadAndSavedEncrypted()
        {
            _generator.CreateSettingsFile();
            var settings = XDocument.Load(_fileSystem.SettingsFilePath);
            // Writes a ProxySettings element by hand after the schedule element, with plain-text
            // credentials and an empty password, as a file edited outside the providers would have
            // it.
            settings.Root.Element("PackageAutoInstallAndUpdate").AddAfterSelf(new XElement("ProxySettings",
                new XElement("ServerName", "proxy.school"), new XElement("Port", "8080"),
                new XElement("UserName", "bob"), new XElement("Password", "")));
            settings.Save(_fileSystem.SettingsFilePath);
            IProxyProvider proxy = new ProxyProvider(_logger, new ProxySetter(_logger), _fileSystem, _generator, _crypto, _crypto);

            // Reading returns the plain values unchanged and the empty password stays empty. The
            // read also rewrites the file, so afterwards both credentials are stored encrypted.
            var read = proxy.Get();

            Assert.Equal("proxy.school", read.ProxyServerName);
            Assert.Equal("bob", read.ProxyUsername);
            Assert.Equal("", read.ProxyPassword);
            var saved = XDocument.Load(_fileSystem.SettingsFilePath).Root.Element("ProxySettings");
            Assert.True(_crypto.IsEncrypted(saved.Element("UserName").Value));
            Assert.True(_crypto.IsEncrypted(saved.Element("Password").Value));
        }

        [Fact]
        public void ProxyReadFromAMissingFileFallsBackAndCreatesTheFile()
        {
            // No CreateSettingsFile call here: Get on a missing file returns settings with no
            // server name and creates the file as a side effect.
            IProxyProvider proxy = new ProxyProvider(_logger, new ProxySetter(_logger), _fileSystem, _generator, _crypto, _crypto);

            Assert.Null(proxy.Get().ProxyServerName);
            Assert.True(File.Exists(_fileSystem.SettingsFilePath));
        }

        [Fact]
        public void DatabaseUpdateCredentialsAreSavedEncryptedAndClearedByAnEmptyName()
        {
            _generator.CreateSettingsFile();
            IDatabaseUpdateProvider provider = new DatabaseUpdateProvider(_logger, _fileSystem, _generator, _crypto);

            Assert.True(provider.Save(new DatabaseUpdateSettings { DatabaseUpdateUsername = "sa", DatabaseUpdatePassword = "pw" }).IsValid);
            Assert.DoesNotContain(">pw<", File.ReadAllText(_fileSystem.SettingsFilePath));
            // A second provider with its own generator reads the values back, so decryption does
            // not rely on state held by the provider that saved them.
            var read = new DatabaseUpdateProvider(_logger, _fileSystem, new SettingsFileGenerator(_fileSystem, new FileProvider(), _logger), _crypto) as IDatabaseUpdateProvider;
            Assert.Equal("sa", read.Get().DatabaseUpdateUsername);
            Assert.Equal("pw", read.Get().DatabaseUpdatePassword);

            // A user name of a single space counts as empty and removes the DatabaseUpdateSettings
            // element.
            Assert.True(provider.Save(new DatabaseUpdateSettings { DatabaseUpdateUsername = " " }).IsValid);
            Assert.Null(XDocument.Load(_fileSystem.SettingsFilePath).Root.Element("DatabaseUpdateSettings"));
        }

        [Fact]
        public void CryptoRoundTripsAndRecognisesPlainText()
        {
            // The non-ASCII character checks that the text survives encryption and decryption
            // intact.
            var cipher = _crypto.Encrypt("pässword");

            Assert.NotEqual("pässword", cipher);
            Assert.Equal("pässword", _crypto.Decrypt(cipher));
            Assert.True(_crypto.IsEncrypted(cipher));
            Assert.False(_crypto.IsEncrypted("plain text"));
        }

        [Fact]
        public void VersionParsesAndOrders()
        {
            Version parsed;
            Assert.True(Version.TryParse("1.4.8.10", out parsed));
            Assert.Equal("1.4.8.10", parsed.ToString());
            Assert.False(Version.TryParse("1.4.8", out parsed));
            Assert.False(Version.TryParse("1.4.x.0", out parsed));
            Assert.Equal("0.0.0.0", Version.Parse("a.b").ToString());
            Assert.Equal(new Version(2, 0, 0, 0), new Version("SimsService.Package.2.0.0.0"));

            Assert.True(Version.Parse("1.4.8.10") > Version.Parse("1.4.8.9"));
            Assert.True(Version.Parse("1.10.0.0") > Version.Parse("1.9.9.9"));
            Assert.True(Version.Parse("2.0.0.0") >= Version.Parse("2.0"));
            Assert.True(Version.Parse("") == null);
            Assert.True(Version.Parse("1.4.8.10") != null);
            Assert.True(Version.Parse("1.4.8.10") == new Version(1, 4, 8, 10));
        }

        [Fact]
        public void PackageRootFolderIsDeletedWithItsPackagesAndRecreatedEmpty()
        {
            // A package folder with a version subfolder and a manifest shows that the reset
            // removes nested content.
            Directory.CreateDirectory(Path.Combine(_fileSystem.PackageFolder("test.service"), "1.0.0.0"));
            File.WriteAllText(Path.Combine(_fileSystem.PackageFolder("test.service"), "1.0.0.0", "manifest.subservice"), "{}");

            _fileSystem.IfPackagesRootFolderExistsDeleteAndRecreateElseCreate();

            // The root exists again afterwards with no entries in it.
            Assert.True(Directory.Exists(_fileSystem.PackageRootFolder));
            Assert.Empty(Directory.GetFileSystemEntries(_fileSystem.PackageRootFolder));
        }
    }
}
