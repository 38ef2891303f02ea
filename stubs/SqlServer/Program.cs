// Stand-in for a school's SQL Server (see README, "Stand-ins"): listens on loopback and serves
// each client connection with TDS, answering from the data file.
// Usage: SqlServerStandIn.exe [--port N] [--data path-to-data-file]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>
    /// Listens on loopback only, so unlike SQL Server no other machine can connect.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var port = 1433;
            var dataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServer.xml");
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port":
                        port = int.Parse(args[i + 1]);
                        break;
                    case "--data":
                        dataPath = Path.GetFullPath(args[i + 1]);
                        break;
                    default:
                        Console.Error.WriteLine("Usage: SqlServerStandIn.exe [--port N] [--data file]");
                        return 1;
                }
            }

            var data = new ServerData(dataPath);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1,{0} with data {1}", port, dataPath);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => new TdsConnection(client, data).Run()) { IsBackground = true }.Start();
            }
        }
    }
}
