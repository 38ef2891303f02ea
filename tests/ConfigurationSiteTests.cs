/*
 * Starts one package configuration site for the whole test class and drives it over HTTP. The
 * tests cover showing and saving a single configuration and one school's configuration, rejecting
 * invalid posts with status 422, serving downloads only from the package folder, and sharing a
 * port with the SignalR hub. The fixture builds a temporary package folder from the test's own
 * assemblies and views, plus a configuration assembly compiled at run time. It then starts the
 * runner and records each ConfigurationSavedEvent it receives. Tests write the configuration file
 * directly, request pages through Request and read the file back.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.CSharp;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json.Linq;
using SimsService.Messaging.Interfaces;
using SimsService.Package.Configuration.Events;
using SimsService.Package.Configuration.Host.Loader;
using SimsServiceHost;
using Xunit;

namespace SimsServicesManager.Tests
{
    /// <summary>A configurable package's configuration site, started by PackageConfigurationRunner in its own domain.</summary>
    public class ConfigurationSiteFixture : IDisposable, IListener<ConfigurationSavedEvent>
    {
        /// <summary>
        /// Source of the package's model, compiled into TestPackage.Configuration.dll: a required
        /// server name, a port limited to 1 to 100 that defaults to 1, a flag and an obscured
        /// password. The assembly carries the SimsService.Service attribute.
        /// </summary>
        private const string ConfigPackage = @"
using System.ComponentModel.DataAnnotations;
using SimsService.Package.Configuration.Models;
using SimsService.Package.Configuration.ObscureObject.Attributes;
[assembly: SimsService.Service]
public class TestConfig : ConfigModel
{
    [Required] public string ServerName { get; set; }
    [Range(1, 100)] public int Port { get; set; } = 1;
    public bool Enabled { get; set; }
    [Obscure] public string Password { get; set; }
}";

        public readonly string Root = Path.Combine(Path.GetTempPath(), "ssm-site-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Taken from the shared port helper so it does not clash with ports handed to other tests
        /// in the same run.
        /// </summary>
        public readonly int Port = ConfigurationHubTests.FreePort();
        public readonly List<string> Saved = new List<string>();
        public readonly string ConfigFile;
        public readonly string Url;
        private readonly PackageConfigurationRunner _runner;

        public ConfigurationSiteFixture()
        {
            // The site lives in the package's SimsServiceConfiguration folder. Configuration data
            // and logs go under a separate Data folder.
            var site = Path.Combine(Root, "Package", "SimsServiceConfiguration");
            Directory.CreateDirectory(Path.Combine(site, "Views"));
            Directory.CreateDirectory(Path.Combine(Root, "Data"));
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            // Copies the listed assemblies and every view from the test's own output folder into
            // the site folder.
            foreach (var file in new[] { "SimsService", "SimsService.Package", "SimsService.Package.Configuration", "SimsService.Package.Configuration.Host", "Nancy", "HttpSys", "Newtonsoft.Json", "log4net" })
                File.Copy(Path.Combine(bin, file + ".dll"), Path.Combine(site, file + ".dll"));
            foreach (var view in Directory.GetFiles(Path.Combine(bin, "Views")))
                File.Copy(view, Path.Combine(site, "Views", Path.GetFileName(view)));
            // The model is compiled against the copied SimsService and configuration assemblies,
            // and the fixture fails at once on any compile error.
            var parameters = new CompilerParameters(new[] { "System.dll", "System.ComponentModel.DataAnnotations.dll",
                Path.Combine(site, "SimsService.dll"), Path.Combine(site, "SimsService.Package.Configuration.dll") }, Path.Combine(site, "TestPackage.Configuration.dll"));
            using (var compiler = new CSharpCodeProvider())
                Assert.False(compiler.CompileAssemblyFromSource(parameters, ConfigPackage).Errors.HasErrors);
            // readme.txt lies inside the site folder and secret.txt one level above it, outside
            // the site, for the download test.
            File.WriteAllText(Path.Combine(site, "readme.txt"), "read me");
            File.WriteAllText(Path.Combine(Root, "Package", "secret.txt"), "secret");

            var parameter = new PackageConfigurationParameter
            {
                PackageName = "Test.Package",
                Uri = $"http://localhost:{Port}/Configuration/Test.Package/",
                PackageLocation = site,
                DataStoreLocation = Path.Combine(Root, "Data"),
                LogPath = Path.Combine(Root, "Data", "Logs")
            };
            // The configuration file path comes from the runner's parameter, so the tests write
            // and read the same file as the site.
            ConfigFile = parameter.ConfigLocation;
            Url = parameter.Uri;
            _runner = new PackageConfigurationRunner(parameter);
            // The listener is registered before the runner starts, and the constructor blocks
            // until the loader's service has started.
            _runner.AddListener(this);
            _runner.Start();
            _runner.WaitForServiceToStart<PackageConfigurationApplicationLoader>();
        }

        public void Receive(ConfigurationSavedEvent message)
        {
            // The add is done under a lock on the list, which Receive shares with no other member
            // here.
            lock (Saved)
                Saved.Add(message.FullyQualifiedName);
        }

        public void Dispose()
        {
            _runner.Dispose();
            Directory.Delete(Root, true);
        }

        /// <summary>
        /// Sends a GET, or a form-encoded POST when form is given, and returns the status, body and
        /// headers. Error statuses such as 404 or 422 make GetResponse throw a WebException, and
        /// the filter takes that exception's response so those statuses are returned too. Failures
        /// with no response still throw.
        /// </summary>
        public static Tuple<HttpStatusCode, string, WebHeaderCollection> Request(string url, string form = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            if (form != null)
            {
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                var bytes = Encoding.UTF8.GetBytes(form);
                using (var body = request.GetRequestStream())
                    body.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return Tuple.Create(response.StatusCode, reader.ReadToEnd(), response.Headers);
        }
    }

    public class ConfigurationSiteTests : IClassFixture<ConfigurationSiteFixture>
    {
        /// <summary>
        /// Assembly-qualified name of the compiled model, written into the Type field of each
        /// seeded configuration.
        /// </summary>
        private const string Type = "TestConfig, TestPackage.Configuration";
        private readonly ConfigurationSiteFixture _site;

        public ConfigurationSiteTests(ConfigurationSiteFixture site)
        {
            _site = site;
        }

        private static JObject TestConfig(string serverName) =>
            new JObject { ["ServerName"] = serverName, ["Port"] = 10, ["Enabled"] = true, ["Password"] = "secret" };

        [Fact]
        public void SiteShowsAndSavesThePackageConfiguration()
        {
            // Seeds the file with a single configuration whose password is stored as plain text.
            File.WriteAllText(_site.ConfigFile, new JObject { ["Config"] = TestConfig("sims-server"), ["Type"] = Type }.ToString());

            var page = ConfigurationSiteFixture.Request(_site.Url);
            Assert.Equal(HttpStatusCode.OK, page.Item1);
            Assert.Contains("name=\"ServerName\" type=\"text\" value=\"sims-server\"", page.Item2);
            // The password field shows eight asterisks in place of the stored value, and the value
            // appears nowhere in the page.
            Assert.Contains("name=\"Password\" type=\"password\" value=\"********\"", page.Item2);
            Assert.DoesNotContain("secret", page.Item2);

            // Posting the eight asterisks back keeps the stored password. The save also raises a
            // saved event carrying the package name.
            var saved = ConfigurationSiteFixture.Request(_site.Url + "Save", "ServerName=new-server&Port=20&Enabled=false&Password=********");
            Assert.Equal(HttpStatusCode.OK, saved.Item1);
            var config = JObject.Parse(File.ReadAllText(_site.ConfigFile))["Config"];
            Assert.Equal("new-server", (string)config["ServerName"]);
            Assert.Equal(20, (int)config["Port"]);
            Assert.False((bool)config["Enabled"]);
            Assert.Equal("secret", (string)config["Password"]);
            Assert.Contains("Test.Package", _site.Saved);

            // Port 500 is outside the 1 to 100 range, so the site answers 422 with the error
            // listed and leaves the file as it was.
            var invalid = ConfigurationSiteFixture.Request(_site.Url + "Save", "ServerName=other&Port=500&Password=changed");
            Assert.Equal((HttpStatusCode)422, invalid.Item1);
            Assert.Contains("<li>Port: ", invalid.Item2);
            Assert.Equal("new-server", (string)JObject.Parse(File.ReadAllText(_site.ConfigFile))["Config"]["ServerName"]);
        }

        [Fact]
        public void SiteShowsAndSavesOneSchoolsConfiguration()
        {
            var uid = Guid.NewGuid();
            var other = Guid.NewGuid();
            // Seeds two schools with the same model type, so the test can check that saving one
            // leaves the other alone.
            File.WriteAllText(_site.ConfigFile, new JObject
            {
                ["Schools"] = new JArray(
                    new JObject { ["Uid"] = uid, ["Config"] = TestConfig("school-server"), ["Type"] = Type },
                    new JObject { ["Uid"] = other, ["Config"] = TestConfig("other-server"), ["Type"] = Type })
            }.ToString());

            // Appending a school's GUID to the site URL opens that school's page, which carries
            // the Uid in the form.
            var page = ConfigurationSiteFixture.Request(_site.Url + uid);
            Assert.Equal(HttpStatusCode.OK, page.Item1);
            Assert.Contains($"name=\"Uid\" value=\"{uid}\"", page.Item2);
            Assert.Contains("value=\"school-server\"", page.Item2);
            Assert.DoesNotContain("secret", page.Item2);

            var saved = ConfigurationSiteFixture.Request(_site.Url + "SaveSingleSchool", $"Uid={uid}&ServerName=changed&Port=30&Enabled=true&Password=********");
            Assert.Equal(HttpStatusCode.OK, saved.Item1);
            // A successful single-school save answers 200 with an empty body.
            Assert.Equal("", saved.Item2);
            var schools = JObject.Parse(File.ReadAllText(_site.ConfigFile))["Schools"];
            var school = schools.Single(s => (Guid)s["Uid"] == uid)["Config"];
            Assert.Equal("changed", (string)school["ServerName"]);
            Assert.Equal("secret", (string)school["Password"]);
            Assert.Equal("other-server", (string)schools.Single(s => (Guid)s["Uid"] == other)["Config"]["ServerName"]);

            // An empty server name fails the Required rule, which gives 422.
            var invalid = ConfigurationSiteFixture.Request(_site.Url + "SaveSingleSchool", $"Uid={uid}&ServerName=&Port=30");
            Assert.Equal((HttpStatusCode)422, invalid.Item1);
            Assert.Contains("<li>ServerName: ", invalid.Item2);
        }

        [Fact]
        public void DownloadServesOnlyFilesOfThePackageFolder()
        {
            var file = ConfigurationSiteFixture.Request(_site.Url + "Download/readme.txt");
            Assert.Equal(HttpStatusCode.OK, file.Item1);
            Assert.Equal("read me", file.Item2);
            Assert.Contains("attachment", file.Item3["Content-Disposition"]);

            // Both an encoded ../ that would reach the file above the site folder and a file that
            // does not exist give 404.
            Assert.Equal(HttpStatusCode.NotFound, ConfigurationSiteFixture.Request(_site.Url + "Download/..%2Fsecret.txt").Item1);
            Assert.Equal(HttpStatusCode.NotFound, ConfigurationSiteFixture.Request(_site.Url + "Download/missing.txt").Item1);
        }

        [Fact]
        public async Task HubAndSiteShareOnePort()
        {
            // Starts the hub on the site's port under the MessageHub path, then checks that the
            // site still serves downloads while the hub is running.
            using (WebApp.Start<SignalRHubStartup>($"http://+:{_site.Port}/MessageHub"))
            using (var connection = new HubConnection($"http://localhost:{_site.Port}/MessageHub"))
            {
                var hub = connection.CreateHubProxy("ConfigurationHub");
                await ConfigurationHubTests.Within(connection.Start());
                await ConfigurationHubTests.Within(hub.Invoke("saved", "Test.Package"));
                Assert.Equal(HttpStatusCode.OK, ConfigurationSiteFixture.Request(_site.Url + "Download/readme.txt").Item1);
            }
        }
    }
}
