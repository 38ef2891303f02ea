/*
 * Message that starts a package, carrying its folders and proxy settings.
 */
using SimsService.Package.Proxy.Models;

namespace SimsService.Package.Events
{
    public class PackageStartEvent
    {
        public string LocalDataFolder { get; set; }
        /// <summary>
        /// JSON array text, which Service deserializes into SimsInstallation objects.
        /// </summary>
        public string SimsInstallations { get; set; }
        public string LogFolder { get; set; }

        public ProxySettings ProxySettings { get; set; }
    }
}
