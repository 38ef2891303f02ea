/*
 * Checks that the web server resolved from the Unity container serves a temporary ASP.NET site
 * folder on a chosen loopback port, and that it stops listening once stopped. The constructor
 * writes a minimal Web.config and a generic handler into a fresh temp folder. The test posts a
 * body with a cookie to that handler and compares the echoed text. Dispose removes the folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SimsServiceHost.CassiniWebAdapter;
using Unity;
using Xunit;

namespace SimsServicesManager.Tests
{
    public class CassiniWebAdapterTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each test instance keeps runs from sharing a site folder.
        /// </summary>
        private readonly string _site = Path.Combine(Path.GetTempPath(), "ssm-site-" + Guid.NewGuid().ToString("N"));

        public CassiniWebAdapterTests()
        {
            Directory.CreateDirectory(_site);
            File.WriteAllText(Path.Combine(_site, "Web.config"), "<configuration><system.web><compilation targetFramework=\"4.5\" /></system.web></configuration>");
            // The handler writes back the HTTP method, the value of the who cookie and the request
            // body, separated by spaces, so one response proves that all three reached the site.
            File.WriteAllText(Path.Combine(_site, "echo.ashx"), @"<%@ WebHandler Language=""C#"" Class=""Echo"" %>
using System.IO;
using System.Web;
public class Echo : IHttpHandler
{
    public bool IsReusable { get { return false; } }
    public void ProcessRequest(HttpContext context)
    {
        context.Response.Write(context.Request.HttpMethod + "" "" + context.Request.Cookies[""who""].Value + "" "" + new StreamReader(context.Request.InputStream).ReadToEnd());
    }
}");
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(_site, true);
            }
            catch (IOException)
            {
            }
        }

        [Fact]
        public void SiteFolderIsServedOnThePortUntilStopped()
        {
            var container = new UnityContainer();
            Bootstrapper.RegisterDependencies(container);
            var webServer = container.Resolve<IWebServer>();
            // Binding to port 0 lets the OS pick a free port, which is read and then released
            // before the server takes it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            webServer.Start(_site, port, "/", "localhost", false);
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(webServer.NormalizeUrl("/echo.ashx"));
                request.Method = "POST";
                request.Headers.Add(HttpRequestHeader.Cookie, "who=bob");
                var body = Encoding.UTF8.GetBytes("hello site");
                request.GetRequestStream().Write(body, 0, body.Length);
                using (var response = request.GetResponse())
                {
                    Assert.Equal("POST bob hello site", new StreamReader(response.GetResponseStream()).ReadToEnd());
                }
            }
            finally
            {
                webServer.Stop();
            }

            // Once the server is stopped nothing listens on the port, so connecting is refused
            // with a SocketException.
            Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
        }
    }
}
