/*
 * Each test has the shared PackageHost fixture build and serve a package zip under a given name
 * and type, installs it through the fixture's host, then checks the host's service list, the
 * unpacked folders in the data store and the host's log. Tool, Service and HostService packages
 * install. A refused token, an unverifiable patch, a zip entry that leaves its folder and a
 * corrupt zip must each end without the package installed. The tests share one fixture, so each
 * uses its own package name.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SimsServicesManager.Tests
{
    /// <summary>
    /// Packages built here, served by the PackageServer stand-in, installed and run by the host.
    /// </summary>
    public class PackageLifecycleTests : IClassFixture<PackageHost>
    {
        private readonly PackageHost _host;

        public PackageLifecycleTests(PackageHost host)
        {
            _host = host;
        }

        /// <summary>
        /// Pairs a zip entry name with its text encoded as UTF-8 bytes.
        /// </summary>
        private static Tuple<string, byte[]> Entry(string name, string text)
        {
            return Tuple.Create(name, Encoding.UTF8.GetBytes(text));
        }

        [Fact]
        public void InstallThroughSubServiceManagerListsThePackage()
        {
            // The value Serve returns is what the install calls take; this tool goes through the
            // sub-service manager install path.
            var tool = _host.Serve("test.tool", "Tool", string.Empty, Entry("tool.txt", "a tool"));

            _host.Host.InstallThroughSubServiceManager(tool);

            // Entries in this listing take the form name:status, and the listing is polled through
            // WaitFor.
            Assert.True(PackageHost.WaitFor(() => _host.Host.Services().Any(x => x.StartsWith("test.tool:"))), _host.Log);
            Assert.True(File.Exists(Path.Combine(_host.DataStore, "Packages", "Tools", "test.tool", "tool.txt")));
        }

        [Fact]
        public void ServiceAndSimsServicePackagesLoadStayStoppedWithoutALicenceAndResetUninstallsThem()
        {
            var service = _host.Serve("test.service", "Service", string.Empty, PackageHost.Assembly(TestPackages.HostedService, "SimsService.Shared.dll"));
            var simsService = _host.Serve("test.simsservice", "SimsService", string.Empty,
                PackageHost.Assembly(TestPackages.ServicePackage, "SimsService.dll", "SimsService.Package.dll", "SimsService.Package.Configuration.dll", "Newtonsoft.Json.dll", "log4net.dll"));

            _host.Host.Install(service);
            _host.Host.Install(simsService);

            var services = _host.Host.Services();
            Assert.Contains("test.service:NotReadySchoolNotLicensedForPackage", services);
            Assert.Contains("test.simsservice:NotReadySchoolNotLicensedForPackage", services);

            // Reset must remove both packages from the listing and delete their folders under
            // Packages/Services.
            _host.Host.Reset();

            Assert.DoesNotContain(_host.Host.Services(), x => x.StartsWith("test.service:") || x.StartsWith("test.simsservice:"));
            Assert.False(Directory.Exists(Path.Combine(_host.DataStore, "Packages", "Services", "test.service")));
            Assert.False(Directory.Exists(Path.Combine(_host.DataStore, "Packages", "Services", "test.simsservice")));
        }

        [Fact]
        public void AHostServicePackageIsUnpackedIntoItsVersionFolderForTheServiceToRestartFrom()
        {
            var hostService = _host.Serve("SimsServiceHost", "HostService", string.Empty, Entry("SimsServiceHost.config", "<configuration />"));

            _host.Host.Install(hostService);

            var folder = Path.Combine(_host.DataStore, "Packages", "HostService", "SimsServiceHost", "1.0.0.0");
            Assert.True(File.Exists(Path.Combine(folder, "manifest.subservice")), _host.Log);
            Assert.True(File.Exists(Path.Combine(folder, "SimsServiceHost.config")));
        }

        [Fact]
        public void DownloadWithoutAValidTokenIsRefused()
        {
            var tool = _host.Serve("test.refused", "Tool", string.Empty, Entry("tool.txt", "a tool"));
            var secret = _host.ServerSettings.ClientSecret;
            // The fixture's settings are shared by every test, so the changed secret is put back
            // in finally whatever the install does.
            _host.ServerSettings.ClientSecret = "another secret";
            try
            {
                Assert.ThrowsAny<Exception>(() => _host.Host.Install(tool));
            }
            finally
            {
                _host.ServerSettings.ClientSecret = secret;
            }

            Assert.DoesNotContain(_host.Host.Services(), x => x.StartsWith("test.refused:"));
            Assert.False(Directory.Exists(Path.Combine(_host.DataStore, "Packages", "Tools", "test.refused")));
        }

        [Fact]
        public void APatchWithoutAValidSignatureStopsTheInstall()
        {
            var patch = Encoding.UTF8.GetBytes("not a zip of SQL");
            // The third argument is appended to the manifest JSON, so this package requires patch
            // 1, whose XML, zip and signature files are bundled under _Patches.
            var service = _host.Serve("test.patched", "Service", ",\"RequiredPatches\":[1]",
                Entry("_Patches/001.XML", "<FILE><PRODUCTLINE/><NAME>001</NAME><PATCHID>1</PATCHID><RUNONCE>Yes</RUNONCE><SIZE>16</SIZE></FILE>"),
                Tuple.Create("_Patches/001.ZIP", patch),
                Tuple.Create("_Patches/001.ZIP.signature", new byte[128]));

            _host.Host.Install(service);

            // The failed patch check must leave neither a listing nor a folder behind.
            Assert.DoesNotContain(_host.Host.Services(), x => x.StartsWith("test.patched:"));
            Assert.False(Directory.Exists(Path.Combine(_host.DataStore, "Packages", "Services", "test.patched")));
            Assert.Contains("Could not verify patch", _host.Log);
        }

        [Fact]
        public void AZipEntryOutsideTheTargetFolderStopsTheUnpack()
        {
            // From Packages/Tools/test.slip, ../../escaped.txt resolves to Packages/escaped.txt;
            // the test expects neither that file nor inside.txt to be written, so the whole unpack
            // stops.
            var tool = _host.Serve("test.slip", "Tool", string.Empty, Entry("../../escaped.txt", "outside"), Entry("inside.txt", "inside"));

            _host.Host.Install(tool);

            Assert.DoesNotContain(_host.Host.Services(), x => x.StartsWith("test.slip:"));
            Assert.False(File.Exists(Path.Combine(_host.DataStore, "Packages", "escaped.txt")));
            Assert.False(File.Exists(Path.Combine(_host.DataStore, "Packages", "Tools", "test.slip", "inside.txt")));
        }

        [Fact]
        public void AServicePackageThatCannotBeUnpackedFailsItsInstall()
        {
            // the zip's directory reads, but the data of one of its files is corrupt
            var corrupt = _host.Serve("test.corrupt", "Service", string.Empty, Entry("service.txt", new string('a', 64)));
            // The value Serve returned names the served zip in ServerFolder.
            var zip = Path.Combine(_host.ServerFolder, corrupt + ".zip");
            var bytes = File.ReadAllBytes(zip);
            // ASCII decoding gives one char per byte, so the string index equals the byte offset;
            // the first match is the name in the entry's local header, which precedes the central
            // directory.
            var nameOffset = Encoding.ASCII.GetString(bytes).IndexOf("service.txt", StringComparison.Ordinal);
            // In a local header the 2-byte extra-field length sits just before the name, so name
            // offset + name length + extra length is the first byte of the file data; inverting it
            // corrupts the data while the directory still reads.
            bytes[nameOffset + "service.txt".Length + BitConverter.ToUInt16(bytes, nameOffset - 2)] ^= 0xFF;
            File.WriteAllBytes(zip, bytes);

            _host.Host.Install(corrupt);

            Assert.Contains("Unrecoverable error occurred during upgrade process of package test.corrupt.1.0.0.0.", _host.Log);
            Assert.DoesNotContain("Completed upgrade of test.corrupt.1.0.0.0.", _host.Log);
        }
    }
}
