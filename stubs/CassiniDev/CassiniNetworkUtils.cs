// Stand-in for the CassiniDev web server library (not served here): the port helpers
// that SimsServiceHost's WebPipeline calls before it starts the console's web server.
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace CassiniDev
{
    public static class CassiniNetworkUtils
    {
        /// <summary>True when a listening socket can be bound to the address and port.</summary>
        public static bool IsPortAvailable(IPAddress ipAddress, int port)
        {
            var listener = new TcpListener(ipAddress, port);
            try
            {
                listener.Start();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>The first available port from rangeStart to rangeEnd; unless includeIdlePorts, ports that any TCP connection still uses are skipped.</summary>
        public static int GetAvailablePort(int rangeStart, int rangeEnd, IPAddress ipAddress, bool includeIdlePorts)
        {
            var used = includeIdlePorts
                ? new int[0]
                : IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Select(c => c.LocalEndPoint.Port).ToArray();

            for (var port = rangeStart; port <= rangeEnd; port++)
            {
                if (!used.Contains(port) && IsPortAvailable(ipAddress, port))
                {
                    return port;
                }
            }

            throw new InvalidOperationException(string.Format("No port available between {0} and {1}", rangeStart, rangeEnd));
        }
    }
}
