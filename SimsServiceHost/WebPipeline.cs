/*
 * Starts the management web site from the ManagementSite folder on a port checked against
 * loopback, writes a .url shortcut to that port, and then starts a SignalR message hub on its own
 * configured port. A failed hub start is logged and the web site keeps running; Dispose stops
 * both.
 */
using System;
using System.IO;
using System.Net;
using CassiniDev;
using Microsoft.Owin.Hosting;
using SimsServiceHost.CassiniWebAdapter;
using SimsServiceHost.Common.Configuration.Interfaces;
using SimsServiceHost.InternalServices;
using SimsService.Shared.SDK;

namespace SimsServiceHost
{
    public class WebPipeline : IWebPipeline
    {
        private readonly ILogger _logger;
        private readonly IWebServer _webServer;
        private readonly IConfigurationSettings _configurationSettings;
        private IDisposable _signalRHub;

        public WebPipeline(ILogger logger, IWebServer webServer, IConfigurationSettings configurationSettings)
        {
            _logger = logger;
            _webServer = webServer;
            _configurationSettings = configurationSettings;
        }

        public void Start()
        {
            var applicationPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ManagementSite");
            var port = _configurationSettings.GetInteger("webInterfacePort");
            // The configured port can be replaced here, and the returned value is the one that
            // both the server and the shortcut use.
            port = CheckPort(port);

            _webServer.Start(applicationPath, port, "/", _configurationSettings["webInterfaceHostname"], _configurationSettings.GetWebInterfaceExternal());
            _logger.Information(string.Format("Web management console at {0}", _webServer.NormalizeUrl("/")));

            try
            {
                
                // The + host wildcard listens on every host name, and the path segment comes from
                // MessageHubName.
                _signalRHub = WebApp.Start<SignalRHubStartup>(string.Format("http://+:{0}/{1}", _configurationSettings.WebConfigurationInterfacePort,_configurationSettings.MessageHubName));
            }
            catch (Exception ex)
            {
                _logger.Error("Failed To Load MessageHub",ex);
            }
        }

        private int CheckPort(int port)
        {
            var ipAddress = IPAddress.Loopback;

            // If the port is not available, then get an available port.
            if (!CassiniNetworkUtils.IsPortAvailable(ipAddress, port))
            {
                port = CassiniNetworkUtils.GetAvailablePort(8000, 50000, ipAddress, false);
            }

            // The shortcut goes one folder above PortConfigPath's folder: for
            // C:\\Data\\Config\\ports.xml it is C:\\Data\\SIMS Services Manager.url. It is deleted
            // and rewritten on every start, even when the port is unchanged.
            var shortcutLocation = Path.Combine(Path.GetDirectoryName(_configurationSettings.PortConfigPath), "..", "SIMS Services Manager.url");

            if (File.Exists(shortcutLocation))
            {
                File.Delete(shortcutLocation);
            }

            using (var streamWriter = new StreamWriter(shortcutLocation))
            {
                streamWriter.WriteLine("[InternetShortcut]");
                streamWriter.WriteLine("URL=" + string.Format("http://localhost:{0}/", port));
                streamWriter.Flush();
            }

            return port;
        }

        public void Dispose()
        {
            if (_webServer != null)
            {
                _webServer.Stop();
            }

            if (_signalRHub != null)
            {
                _signalRHub.Dispose();
            }
           
        }
    }
}
