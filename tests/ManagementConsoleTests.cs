using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using SimsServiceHost.Common.Services.Model;
using Xunit;

namespace SimsServicesManager.Tests
{
    /// <summary>
    /// The service program started on a copy of out/ (free ports, a temporary data store, a package server answering
    /// packages.json), serving the management console from ManagementSite with the CassiniDev stand-in.
    /// </summary>
    public class ConsoleSiteFixture : IDisposable
    {
        /// <summary>
        /// A new folder under the temporary path for each fixture, so fixtures never share files,
        /// and Copy can copy without overwriting.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "ssm-console-" + Guid.NewGuid().ToString("N"));
        private readonly HttpListener _packageServer = new HttpListener();
        private readonly Process _service;

        public ConsoleSiteFixture()
        {
            DataStore = Path.Combine(_root, "data");
            var hostFolder = Path.Combine(_root, "install", "SimsServiceHost");
            // The service runs from a copy, so the configuration edits below never touch out/.
            Copy(Path.Combine(ServiceHostTests.RepositoryRoot(), "out"), Path.Combine(_root, "install"));

            var packageServerPort = ConfigurationHubTests.FreePort();
            _packageServer.Prefixes.Add(string.Format("http://localhost:{0}/", packageServerPort));
            _packageServer.Start();
            // The listener loop runs on the thread pool until Dispose closes the listener. The
            // constructor does not wait for it.
            ThreadPool.QueueUserWorkItem(_ => ServePackagesJson());

            var webPort = ConfigurationHubTests.FreePort();
            // Each address key gets its own free port. The same addresses go into the host's
            // configuration and into the site's Web.config, so the console calls the services at
            // the addresses the host listens on.
            var addresses = ServiceHostTests.AddressKeys.ToDictionary(x => x, x => string.Format("net.tcp://localhost:{0}/SimsServiceHost/{1}", ConfigurationHubTests.FreePort(), x));
            SetAppSettings(Path.Combine(hostFolder, "SimsServiceHost.config"), new Dictionary<string, string>(addresses)
            {
                { "webInterfacePort", webPort.ToString() },
                { "webConfigurationInterfacePort", ConfigurationHubTests.FreePort().ToString() },
                { "packageServer", string.Format("http://localhost:{0}/", packageServerPort) }
            });
            // SetAppSettings only replaces keys the file already has, so every address key must
            // already be in Web.config's appSettings.
            SetAppSettings(Path.Combine(hostFolder, "ManagementSite", "Web.config"), addresses);

            // An installed package for the dashboard.
            var package = Directory.CreateDirectory(Path.Combine(DataStore, "Packages", "test.tool", "1.0.0.0"));
            // The folder name spells the same version as the manifest, 1.0.0.0.
            File.WriteAllText(Path.Combine(package.FullName, "manifest.subservice"),
                "{ \"FullyQualifiedName\": \"test.tool\", \"FriendlyName\": \"Test tool\", \"Type\": \"Tool\", " +
                "\"Version\": { \"MajorVersion\": 1, \"MajorVersionRevision\": 0, \"MinorVersion\": 0, \"MinorVersionRevision\": 0 } }");

            // A school, so that the dashboard shows rather than the school list.
            new XDocument(new XElement("SIMSServicesManagerSettingsRoot",
                new XElement("PackageAutoInstallAndUpdate", new XElement("AutoUpdate", false), new XElement("AutoInstall", false),
                    new XElement("UpdatesAtHour", 2), new XElement("UpdatesAtMinute", 0)),
                new XElement("Schools", new School(Guid.NewGuid(), "Test School", "localhost", "SIMS", null, null).ToXml()))).Save(SettingsFile);

            // In a process of its own, where no other host of the test process redirects its log (the log folder is a process-wide variable).
            _service = ServiceHostTests.StartService(Path.Combine(_root, "install"), DataStore);
            var log = Path.Combine(DataStore, "Logs", "servicehost.log");
            // Waits up to two minutes for the log line.
            if (!SpinWait.SpinUntil(() => File.Exists(log) && ServiceHostTests.ReadShared(log).Contains("Starting sub-services"), 120000))
            {
                // If the constructor throws, no fixture exists and Dispose is never called, so the
                // service has to be stopped here.
                ServiceHostTests.StopService(_service);
                throw new TimeoutException("The service did not start its sub-services");
            }

            // The cookie container keeps cookies across requests. The request verification token
            // posted in a form is checked against a cookie set with the page, so both must come
            // from the same client.
            Client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() })
            {
                BaseAddress = new Uri(string.Format("http://localhost:{0}/", webPort)),
                Timeout = TimeSpan.FromMinutes(3)
            };
        }

        public string DataStore { get; }

        public string SettingsFile => Path.Combine(DataStore, "Settings.xml");

        public HttpClient Client { get; }

        /// <summary>
        /// When false, the package server answers 503 with the same body. Tests that set it to
        /// false set it back in a finally, because the fixture is shared.
        /// </summary>
        public bool PackageServerAnswers { get; set; } = true;

        public string Get(string url)
        {
            // Failing responses fail the test with the response body as the message.
            var response = Client.GetAsync(url).Result;
            var body = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, body);
            return body;
        }

        public string Post(string url, params string[] fields)
        {
            // Each field is "name=value", split at the first '=' only, so a value may itself
            // contain '='. A field with no '=' throws. A name may repeat, as a checkbox and its
            // hidden field do.
            var form = new FormUrlEncodedContent(fields.Select(x => x.Split(new[] { '=' }, 2)).Select(x => new KeyValuePair<string, string>(x[0], x[1])));
            var response = Client.PostAsync(url, form).Result;
            var body = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, body);
            return body;
        }

        public void Dispose()
        {
            Client.Dispose();
            ServiceHostTests.StopService(_service);
            _packageServer.Close();
            try
            {
                // A folder still in use is left behind rather than failing the run.
                Directory.Delete(_root, true);
            }
            catch (IOException)
            {
            }
        }

        private void ServePackagesJson()
        {
            // Close ends the loop. GetContext on a closed listener throws ObjectDisposedException,
            // which returns. Any other failure drops that request, and the loop checks IsListening
            // again.
            while (_packageServer.IsListening)
            {
                try
                {
                    var context = _packageServer.GetContext();
                    context.Response.StatusCode = PackageServerAnswers ? 200 : 503;
                    var body = System.Text.Encoding.UTF8.GetBytes("{ \"Packages\": [] }");
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (Exception)
                {
                }
            }
        }

        internal static void SetAppSettings(string configFile, IDictionary<string, string> values)
        {
            var config = XDocument.Load(configFile);
            // Throws if the file has no appSettings element or has a key twice.
            var appSettings = config.Root.Element("appSettings").Elements("add").ToDictionary(x => (string)x.Attribute("key"));
            foreach (var value in values)
            {
                // The indexer throws KeyNotFoundException for a key not already in the file. No
                // setting is added.
                appSettings[value.Key].SetAttributeValue("value", value.Value);
            }

            config.Save(configFile);
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
            {
                // File.Copy does not overwrite, so the target must be a fresh folder.
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            }

            foreach (var folder in Directory.GetDirectories(from))
            {
                Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
            }
        }
    }

    /// <summary>
    /// The management console's pages, served by the host, reaching it over its WCF services.
    /// </summary>
    [Collection("Service program")]
    public class ManagementConsoleTests : IClassFixture<ConsoleSiteFixture>
    {
        private readonly ConsoleSiteFixture _site;

        public ManagementConsoleTests(ConsoleSiteFixture site)
        {
            _site = site;
        }

        [Fact]
        public void DashboardListsTheInstalledServices()
        {
            Assert.Contains("<table id=\"services\">", _site.Get("/"));

            var services = _site.Get("/Home/ServiceData?page=0&pageSize=100&sortColumn=&sortOrder=");
            Assert.Contains("\"FullyQualifiedName\":\"test.tool\"", services);
            Assert.Contains("\"Name\":\"Test tool\"", services);
        }

        [Fact]
        public void ApplyAllChangesRestartAndStopArePostedAndLeaveAToolAsItIsWithoutErrors()
        {
            // The token comes from the home page's hidden field and is posted with every form
            // below.
            var token = "__RequestVerificationToken=" + Regex.Match(_site.Get("/"), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
            Assert.Equal("{\"errors\":[]}", _site.Post("/Home/ApplyAllChanges", token));
            Assert.Equal("{\"errors\":[]}", _site.Post("/Home/RestartService", "fullyQualifiedName=test.tool", token));
            // The actions answer posts only, so a GET finds no action.
            Assert.Equal(HttpStatusCode.NotFound, _site.Client.GetAsync("/Home/ApplyAllChanges").Result.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, _site.Client.GetAsync("/Home/RestartService?fullyQualifiedName=test.tool").Result.StatusCode);
            // A post another site's page makes carries no token of this console's pages.
            Assert.False(_site.Client.PostAsync("/Home/ApplyAllChanges", new StringContent("")).Result.IsSuccessStatusCode);

            var stopped = _site.Post("/Home/Stop", "fqn=test.tool", token);
            Assert.Contains("\"FullyQualifiedName\":\"test.tool\"", stopped);
            Assert.Contains("\"IsValid\":true", stopped);
        }

        [Fact]
        public void SettingsSavesTheScheduleAndTheProxyAndShowsThemBack()
        {
            // Each checkbox is posted twice, the checked value then the hidden "false", as a form
            // with checkboxes sends them.
            var page = _site.Post("/Settings/BasicSettings", "AutoUpdate=true", "AutoUpdate=false", "AutoInstall=true", "AutoInstall=false", "compoundTime=04:25");
            Assert.Contains("Package auto install/update settings saved.", page);
            Assert.Contains("name=\"compoundTime\" value=\"04:25\"", page);
            Assert.Contains("<input checked=\"checked\" id=\"AutoInstall\"", page);

            page = _site.Post("/Settings/ProxySettings", "UseProxySettings=true", "UseProxySettings=false", "ProxyServerName=localhost", "ProxyPort=3128",
                "UseProxyCredentials=true", "UseProxyCredentials=false", "ProxyUsername=proxyuser", "ProxyPassword=secret");
            Assert.Contains("Proxy Settings saved.", page);

            page = _site.Get("/Settings/Manage");
            Assert.Contains("id=\"ProxyServerName\" name=\"ProxyServerName\" type=\"text\" value=\"localhost\"", page);
            Assert.Contains("id=\"ProxyPort\" name=\"ProxyPort\" type=\"text\" value=\"3128\"", page);
            Assert.Contains("id=\"ProxyUsername\" name=\"ProxyUsername\" type=\"text\" value=\"proxyuser\"", page);
            // The password is shown masked on the page and is never stored in clear in
            // Settings.xml.
            Assert.Contains("name=\"ProxyPassword\" value=\"************\"", page);
            Assert.DoesNotContain("secret", File.ReadAllText(_site.SettingsFile));
        }

        [Fact]
        public void ScheduleThatCannotBeSavedShowsWhy()
        {
            // This edits the settings file the whole class shares. xUnit runs the tests of one
            // collection one at a time, so no other test sees the file without the element. The
            // finally restores it.
            var settings = File.ReadAllText(_site.SettingsFile);
            var withoutSchedule = XDocument.Parse(settings);
            withoutSchedule.Root.Element("PackageAutoInstallAndUpdate").Remove();
            withoutSchedule.Save(_site.SettingsFile);
            try
            {
                var page = _site.Post("/Settings/BasicSettings", "AutoUpdate=false", "AutoInstall=false", "compoundTime=03:00");
                Assert.Contains("Error saving package auto install and update settings to the settings.xml.", page);
            }
            finally
            {
                File.WriteAllText(_site.SettingsFile, settings);
            }
        }

        [Fact]
        public void LogsListTodaysHostLogAndReturnItsLines()
        {
            // Logs are listed by local date.
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            Assert.Contains(string.Format("data-name=\"SimsServiceHost\" data-date=\"{0}\"", today), _site.Get("/Logs/Index"));

            var lines = _site.Get("/Logs/GetLog?logFileName=SimsServiceHost&logDate=" + today);
            Assert.StartsWith("[", lines);
            Assert.Contains("Starting sub-services", lines);
        }

        [Fact]
        public void ProxyIsRefusedWhenThePackageServerDoesNotAnswerThroughIt()
        {
            // With the package server answering 503, the proxy check cannot succeed.
            _site.PackageServerAnswers = false;
            try
            {
                var page = _site.Post("/Settings/ProxySettings", "UseProxySettings=true", "UseProxySettings=false", "ProxyServerName=127.0.0.1", "ProxyPort=3999",
                    "UseProxyCredentials=false", "ProxyUsername=", "ProxyPassword=");

                Assert.Contains("The package server cannot be reached through this proxy.", page);
                // The port's absence from Settings.xml shows the refused proxy was not saved.
                Assert.DoesNotContain("3999", File.ReadAllText(_site.SettingsFile));
            }
            finally
            {
                _site.PackageServerAnswers = true;
            }
        }

        [Fact]
        public void ProxyWithAnInvalidPortShowsTheError()
        {
            // 70000 is above the highest port, 65535.
            var page = _site.Post("/Settings/ProxySettings", "UseProxySettings=true", "UseProxySettings=false", "ProxyServerName=localhost", "ProxyPort=70000",
                "UseProxyCredentials=false", "ProxyUsername=", "ProxyPassword=");

            Assert.Contains("<span class=\"field-validation-error\">Port must be in the range 0-65535</span>", page);
        }

        [Fact]
        public void MissingSettingsFileShowsTheSettingsFileErrorPage()
        {
            var aside = _site.SettingsFile + ".aside";
            // The file is moved back in the finally, so the other tests find it again.
            File.Move(_site.SettingsFile, aside);
            try
            {
                var page = _site.Get("/");
                Assert.Contains("<h1>Settings file error</h1>", page);
                Assert.Contains("Settings.xml) is missing", page);
            }
            finally
            {
                File.Move(aside, _site.SettingsFile);
            }
        }
    }
}
