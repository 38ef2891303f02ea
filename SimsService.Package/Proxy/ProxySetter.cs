/*
 * Builds a WebProxy from ProxySettings and installs it as WebRequest.DefaultWebProxy for the whole
 * process. An empty server name falls back to the system proxy. Otherwise two choices decide the
 * proxy: a username selects a domain-split NetworkCredential instead of default credentials, and a
 * port selects the host-plus-port constructor instead of a single address string. Any exception is
 * logged and swallowed, which leaves the previous default proxy in place.
 */
using System;
using System.Net;
using SimsService.Logging;
using SimsService.Package.Proxy.Models;

namespace SimsService.Package.Proxy
{
    public class ProxySetter
    {
        private readonly ILogger _logger;

        public ProxySetter(ILogger logger)
        {
            _logger = logger;
        }

        public void ConfigureWebProxy(ProxySettings proxySettings)
        {
            try
            {
                // Without a server name the system proxy is used, and no debug message is logged.
                if (string.IsNullOrEmpty(proxySettings.ProxyServerName))
                {
                    WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
                }
                else
                {
                    IWebProxy proxy;
                    if (string.IsNullOrEmpty(proxySettings.ProxyUsername))
                    {
                        if (proxySettings.ProxyPort.HasValue)
                        {
                            var port = Convert.ToInt32(proxySettings.ProxyPort);
                            var webProxy = new WebProxy(proxySettings.ProxyServerName, port);
                            webProxy.UseDefaultCredentials = true;
                            webProxy.BypassProxyOnLocal = true;
                            proxy = webProxy;
                        }
                        else
                        {
                            var webProxy = new WebProxy(proxySettings.ProxyServerName, true, null);
                            webProxy.UseDefaultCredentials = true;
                            proxy = webProxy;
                        }
                    }
                    else
                    {
                        string domain, usernameWithoutDomain;
                        var index = proxySettings.ProxyUsername.IndexOf('\\');
                        if (index != -1)
                        {
                            domain = proxySettings.ProxyUsername.Substring(0, index);
                            usernameWithoutDomain = proxySettings.ProxyUsername.Substring(index + 1);
                        }
                        else
                        {
                            domain = string.Empty;
                            usernameWithoutDomain = proxySettings.ProxyUsername;
                        }

                        ICredentials credentials = new NetworkCredential(usernameWithoutDomain, proxySettings.ProxyPassword, domain);

                        if (proxySettings.ProxyPort.HasValue)
                        {
                            var port = Convert.ToInt32(proxySettings.ProxyPort);
                            var webProxy = new WebProxy(proxySettings.ProxyServerName, port);
                            webProxy.Credentials = credentials;
                            webProxy.BypassProxyOnLocal = true;
                            proxy = webProxy;
                        }
                        else
                        {
                            proxy = new WebProxy(proxySettings.ProxyServerName, true, null, credentials);
                        }
                    }

                    WebRequest.DefaultWebProxy = proxy;

                    _logger.Debug($"Set system proxy settings");
                }
            }
            catch (Exception ex)
            {
                // A null settings object or a malformed address ends up here, so callers never see
                // the failure.
                _logger.Error($"Error while trying to set proxy settings.", ex);
            }
        }
    }
}
