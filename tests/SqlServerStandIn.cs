/*
 * This class runs the stubbed SQL Server as a separate mono process on a free loopback port,
 * against a private copy of the sample data that may be edited first. The constructor copies and
 * edits the data, picks a port, starts the process and then blocks until its first output line
 * appears. Dispose kills the process and deletes the copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;

namespace SimsServicesManager.Tests
{
    /// <summary>
    /// Runs the SQL Server stand-in (stubs/SqlServer) on a free loopback port with a copy of its sample data.
    /// </summary>
    public sealed class SqlServerStandIn : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "ssm-sql-" + Guid.NewGuid().ToString("N"));
        private readonly Process _process;

        public SqlServerStandIn() : this(data => { })
        {
        }

        /// <summary>Runs the stand-in on its sample data as changed by <paramref name="edit"/>.</summary>
        internal SqlServerStandIn(Action<XDocument> edit)
        {
            Directory.CreateDirectory(_folder);
            DataFile = Path.Combine(_folder, "SqlServer.xml");
            var data = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServer.xml"));
            edit(data);
            data.Save(DataFile);
            // Binding to port 0 makes the operating system pick a free port, which is released
            // again so the child process can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServerStandIn.exe");
            _process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" --port {Port} --data \"{DataFile}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the process writes its first line, which is read as its ready signal so
            // callers do not connect too early.
            _process.StandardOutput.ReadLine();
        }

        public int Port { get; }

        /// <summary>
        /// The "host,port" form is how SQL Server connection strings name a port.
        /// </summary>
        public string Server => "127.0.0.1," + Port;

        public string DataFile { get; }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            Directory.Delete(_folder, true);
        }
    }
}
