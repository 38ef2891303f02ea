using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.Owin.Hosting;
using SimsServiceHost;
using Xunit;

namespace SimsServicesManager.Tests
{
    public class ConfigurationHubTests
    {
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void SavedIsBroadcastAsAddMessageToConnectedClients()
        {
            var port = FreePort();
            using (WebApp.Start<SignalRHubStartup>($"http://+:{port}/MessageHub"))
            using (var console = new HubConnection($"http://localhost:{port}/MessageHub"))
            {
                var received = new TaskCompletionSource<string>();
                console.CreateHubProxy("ConfigurationHub").On<string>("addMessage", name => received.TrySetResult(name));
                Assert.True(console.Start().Wait(20000));

                using (var package = new HubConnection($"http://localhost:{port}/MessageHub"))
                {
                    var hub = package.CreateHubProxy("ConfigurationHub");
                    Assert.True(package.Start().Wait(20000));
                    Assert.True(hub.Invoke("saved", "Test.Package").Wait(20000));
                }

                Assert.True(received.Task.Wait(20000));
                Assert.Equal("Test.Package", received.Task.Result);
            }
        }
    }
}
