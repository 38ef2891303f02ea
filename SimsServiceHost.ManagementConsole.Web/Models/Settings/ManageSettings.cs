/*
 * Form model for update scheduling, proxy settings and default database update credentials.
 * Validate checks only the proxy fields, and only when UseProxySettings is on.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace SimsServiceHost.ManagementConsole.Web.Models.Settings
{
    public class ManageSettings : IValidatableObject
    {
        public bool AutoUpdate { get; set; }
        public bool AutoInstall { get; set; }
        public int UpdatesAtHour { get; set; }
        public int UpdatesAtMinutes { get; set; }
        public string ProxyServerName { get; set; }
        public int? ProxyPort { get; set; }
        public string ProxyUsername { get; set; }
        public string ProxyPassword { get; set; }
        public bool UseProxySettings { get; set; }
        public bool UseProxyCredentials { get; set; }

        // these are the default database account details
        public string DatabaseUpdateUsername { get; set; }
        public string DatabaseUpdatePassword { get; set; }
        
        /// <summary>
        /// AutoUpdate, AutoInstall and the update hour and minutes are not checked here.
        /// </summary>
        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            var results = new List<ValidationResult>();

            if (UseProxySettings)
            {
                if (string.IsNullOrWhiteSpace(ProxyServerName))
                {
                    results.Add(new ValidationResult("The Proxy Server Name field is required", new[] { "ProxyServerName" }));
                }
                else if (System.Uri.CheckHostName(ProxyServerName).Equals(System.UriHostNameType.Unknown))
                    results.Add(new ValidationResult("Cannot resolve Proxy Server IP or hostname", new[] { "ProxyServerName" }));

                // A null ProxyPort gives an empty string from ToString, so this reports the
                // missing port.
                if (string.IsNullOrWhiteSpace(ProxyPort.ToString()))
                {
                    results.Add(new ValidationResult("The Proxy Port field is required", new[] { "ProxyPort" }));
                }

                // Comparisons with a null port are false, so a null port gets only the required
                // error. A port of 70000 exceeds 65535 and is rejected.
                if (ProxyPort < 0 || ProxyPort > ushort.MaxValue)
                {
                    results.Add(new ValidationResult($"Port must be in the range 0-{ushort.MaxValue}", new[] { "ProxyPort" }));
                }

                // Username and password are required only when credentials are enabled as well as
                // the proxy.
                if (UseProxyCredentials)
                {
                    if (string.IsNullOrWhiteSpace(ProxyUsername))
                    {
                        results.Add(new ValidationResult("The Proxy Username field is required", new[] { "ProxyUsername" }));
                    }
                    if (string.IsNullOrWhiteSpace(ProxyPassword))
                    {
                        results.Add(new ValidationResult("The Proxy Password field is required", new[] { "ProxyPassword" }));
                    }
                }
            }
            return results;
        }
    }
}
