using SimsService.Package.Configuration.Models;
using SimsService.Package.Events;

namespace SimsService.Package.Configuration.Events
{
    /// <summary>
    /// Event type for the event bus used to start configuration services
    /// </summary>
    public class ConfigurationPackageStartEvent : PackageStartEvent
    {
        /// <summary>
        /// School Configuration
        /// </summary>
        public SchoolsConfigModel Configuration { get; set; }

        /// <summary>
        /// Starting configuration that was removed and needs to be sent to the UI for input to then update config
        /// </summary>
        public SingleConfigModel SingleConfig { get; set; }
    }
}
