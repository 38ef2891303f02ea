using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Cors;
using Owin;

namespace SimsServiceHost
{
    /// <summary>
    /// OWIN startup type given to WebApp.Start; Configuration runs once when that host starts.
    /// </summary>
    public class SignalRHubStartup
    {
        public void Configuration(IAppBuilder app)
        {

            // Hub traffic is served under /signalr beneath the host's base URL; other paths get no
            // SignalR handling.
            app.Map("/signalr", map =>
            {
                // Setup the CORS middleware to run before SignalR.
                // This allows all origins. You can 
                // configure the set of origins and/or http verbs by
                // providing a cors options with a different policy.
                map.UseCors(CorsOptions.AllowAll);
                var hubConfiguration = new HubConfiguration
                {
                    // JSONP requests are insecure but some older browsers (and some
                    // versions of IE) require JSONP to work cross domain
                    EnableJSONP = true
                };
                // Run the SignalR pipeline. We're not using MapSignalR
                // since this branch already runs under the "/signalr"
                // path.
                map.RunSignalR(hubConfiguration);
            });

        }
    }
}
