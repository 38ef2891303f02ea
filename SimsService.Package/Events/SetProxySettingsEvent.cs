/*
 * Message that makes Service reapply proxy settings while it is running.
 */
using SimsService.Package.Proxy.Models;

namespace SimsService.Package.Events
{
    public class SetProxySettingsEvent
    {
        public ProxySettings ProxySettings { get; set; }
    }
}
