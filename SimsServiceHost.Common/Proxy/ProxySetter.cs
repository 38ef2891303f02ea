/*
 * Turns ProxySettings into the process-wide default WebRequest proxy. With no server name it uses
 * the system proxy; otherwise it builds a WebProxy with either default credentials or the given
 * user name and password. Errors are logged and swallowed, and the default proxy is assigned only
 * as the last step.
 */
using System;
using System.Net;
using SimsService.Shared.Implementation;
using SimsService.Shared.SDK;

namespace SimsServiceHost.Common.Proxy
{
    [Serializable]
    public class ProxySetter : IProxySetter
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
                // A null or empty server name selects the system proxy, whatever port or
                // credentials are set.
                if (string.IsNullOrEmpty(proxySettings.ProxyServerName))
                {
                    WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
                }
                else
                {
                    IWebProxy proxy;
                    if (string.IsNullOrEmpty(proxySettings.ProxyUsername))
                    {
                        // With a port, the proxy targets host:port and bypasses local addresses;
                        // without a port, the server name is taken as the whole proxy address,
                        // with bypass-on-local passed to the constructor.
                        if (proxySettings.ProxyPort != null)
                        {
                            var portNumber = Convert.ToInt32(proxySettings.ProxyPort);
                            proxy = new WebProxy(proxySettings.ProxyServerName, portNumber) {UseDefaultCredentials = true, BypassProxyOnLocal = true};
                        }
                        else
                        {
                            proxy = new WebProxy(proxySettings.ProxyServerName, true) {UseDefaultCredentials = true};
                        }
                    }
                    else
                    {
                        string proxyDomain;
                        string proxyUsername;
                        var domainSeparatorIndex = proxySettings.ProxyUsername.IndexOf('\\');
                        if (domainSeparatorIndex != -1)
                        {
                            proxyDomain = proxySettings.ProxyUsername.Substring(0, domainSeparatorIndex);
                            proxyUsername = proxySettings.ProxyUsername.Substring(domainSeparatorIndex+1);
                        }
                        else
                        {
                            proxyDomain = string.Empty;
                            proxyUsername = proxySettings.ProxyUsername;
                        }
                        var credentials = new NetworkCredential(proxyUsername, proxySettings.ProxyPassword, proxyDomain);

                        if (proxySettings.ProxyPort != null)
                        {
                            var portNumber = Convert.ToInt32(proxySettings.ProxyPort);
                            proxy = new WebProxy(proxySettings.ProxyServerName, portNumber) { Credentials = credentials, BypassProxyOnLocal = true };
                        }
                        else
                        {
                            // The constructor takes address, bypass local, no bypass list, then
                            // credentials.
                            proxy = new WebProxy(proxySettings.ProxyServerName, true, null, credentials);
                        }
                    }

                    WebRequest.DefaultWebProxy = proxy;
                    _logger.Debug("Set system proxy settings");
                }
            }
            catch (Exception ex)
            {
                // Any failure, including null settings or a malformed address, is only logged, so
                // the previous default proxy stays in effect.
                _logger.Error("Error while trying to set proxy settings.", ex);
            }
        }
    }
}
