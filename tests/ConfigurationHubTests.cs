/*
 * Checks that the SignalR hub started by SignalRHubStartup relays a package's saved call to other
 * connected clients as addMessage with the package name. The FreePort and Within helpers are also
 * used by the configuration site tests.
 */
using System.Collections.Generic;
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
        /// <summary>
        /// Static, so ports are remembered across every test class in the run. The lock guards the
        /// set when tests run in parallel.
        /// </summary>
        static readonly HashSet<int> GivenPorts = new HashSet<int>();

        /// <summary>A port that nothing listens on and that no earlier call in this test run has returned.</summary>
        internal static int FreePort()
        {
            // Binds to port 0 for an unused port, and repeats if that port was handed out before,
            // because a released port can be given out again.
            int port;
            lock (GivenPorts)
                do
                {
                    var listener = new TcpListener(IPAddress.Loopback, 0);
                    listener.Start();
                    port = ((IPEndPoint)listener.LocalEndpoint).Port;
                    listener.Stop();
                }
                while (!GivenPorts.Add(port));
            return port;
        }

        /// <summary>Awaits a task for at most 20 seconds.</summary>
        internal static async Task Within(Task task)
        {
            // WhenAny returns whichever task finishes first, and Assert.Same fails if that is the
            // delay. Awaiting the task afterwards rethrows any failure it ended with.
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(20000)));
            await task;
        }

        [Fact]
        public async Task SavedIsBroadcastAsAddMessageToConnectedClients()
        {
            var port = FreePort();
            using (WebApp.Start<SignalRHubStartup>($"http://+:{port}/MessageHub"))
            using (var console = new HubConnection($"http://localhost:{port}/MessageHub"))
            {
                var received = new TaskCompletionSource<string>();
                // The console's handler completes the source with the first addMessage name it
                // receives.
                console.CreateHubProxy("ConfigurationHub").On<string>("addMessage", name => received.TrySetResult(name));
                await Within(console.Start());

                using (var package = new HubConnection($"http://localhost:{port}/MessageHub"))
                {
                    var hub = package.CreateHubProxy("ConfigurationHub");
                    await Within(package.Start());
                    await Within(hub.Invoke("saved", "Test.Package"));
                }

                await Within(received.Task);
                Assert.Equal("Test.Package", await received.Task);
            }
        }
    }
}
