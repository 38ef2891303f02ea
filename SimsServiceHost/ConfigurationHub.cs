/*
 * SignalR hub: Saved rebroadcasts the given name to every connected client.
 */
using Microsoft.AspNet.SignalR;

namespace SimsServiceHost
{
    public class ConfigurationHub : Hub
    {
        public void Saved(string fullyQualifiedName)
        {
            Clients.All.addMessage(fullyQualifiedName);
        }
    }
}
