/*
 * Serializable proxy configuration that ProxySetter turns into the process-wide default web proxy.
 */
using System;

namespace SimsService.Package.Proxy.Models
{
    [Serializable]
    public class ProxySettings
    {
        public string ProxyServerName { get; set; }
        /// <summary>
        /// Null means no port, so ProxySetter then parses the server name as a full address.
        /// </summary>
        public int? ProxyPort { get; set; }
        public string ProxyUsername { get; set; }
        public string ProxyPassword { get; set; }
        public bool UseProxySettings { get; set; }
        public bool UseDefaultCredentials { get; set; }
    }
}
