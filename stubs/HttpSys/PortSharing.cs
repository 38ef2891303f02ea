// Stand-in for http.sys port sharing (Windows' kernel HTTP listener), used by the Owin and Nancy self-host stand-ins.
// On Windows several AppDomains or processes may listen on one port with different path prefixes; Mono's HttpListener
// cannot share a port between AppDomains. Here each listener serves on a private loopback port, and the first one to
// bind the public port forwards each connection, by the longest registered path prefix, to the private port that
// registered it. The others register with it (and again every second, so a new owner learns them when the first goes).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace HttpSys
{
    public static class PortSharing
    {
        private const string RegisterPath = "/.httpsys/register";
        private static readonly Dictionary<int, SharedPort> Ports = new Dictionary<int, SharedPort>();

        /// <summary>
        /// Listens on url (http://host:port/path/, host may be + or *) and calls handler for each request under its path.
        /// </summary>
        public static IDisposable Listen(string url, Action<HttpListenerContext> handler)
        {
            // Unlike http.sys, the host part is never matched, so +, * and a named host listen
            // alike. An https url passes this pattern, but both ports serve plain http, whereas
            // http.sys serves TLS on an https prefix.
            var match = Regex.Match(url, @"^https?://[^/:]+(?::(\d+))?(/.*)?$");
            if (!match.Success)
                throw new ArgumentException("Not an http url: " + url, nameof(url));
            var port = match.Groups[1].Success ? int.Parse(match.Groups[1].Value) : 80;
            var path = "/" + (match.Groups[2].Value ?? "").Trim('/');
            path = path == "/" ? "/" : path + "/";

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var privatePort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{privatePort}{path}");
            listener.Start();
            var registration = new Registration(listener, handler, path, privatePort);

            SharedPort shared;
            lock (Ports)
            {
                if (!Ports.TryGetValue(port, out shared))
                    Ports[port] = shared = new SharedPort(port);
            }
            shared.Add(registration);
            return registration;
        }

        private class Registration : IDisposable
        {
            private readonly HttpListener _listener;
            private readonly Action<HttpListenerContext> _handler;
            public readonly string Path;
            public readonly int PrivatePort;
            public SharedPort Shared;

            public Registration(HttpListener listener, Action<HttpListenerContext> handler, string path, int privatePort)
            {
                _listener = listener;
                _handler = handler;
                Path = path;
                PrivatePort = privatePort;
                new Thread(Accept) { IsBackground = true }.Start();
            }

            private void Accept()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = _listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try
                        {
                            _handler(context);
                        }
                        catch (Exception)
                        {
                            try { context.Response.StatusCode = 500; } catch (Exception) { }
                        }
                        try { context.Response.Close(); } catch (Exception) { }
                    });
                }
            }

            public void Dispose()
            {
                Shared?.Remove(this);
                try { _listener.Close(); } catch (Exception) { }
            }
        }

        private class SharedPort
        {
            private readonly int _port;
            private readonly List<Registration> _local = new List<Registration>();
            private readonly Dictionary<string, int> _routes = new Dictionary<string, int>();
            private TcpListener _owner;
            private Timer _timer;

            public SharedPort(int port)
            {
                _port = port;
            }

            public void Add(Registration registration)
            {
                registration.Shared = this;
                lock (this)
                {
                    _local.Add(registration);
                    if (_timer == null)
                        _timer = new Timer(_ => Renew(), null, 1000, 1000);
                }
                Renew();
            }

            public void Remove(Registration registration)
            {
                lock (this)
                {
                    _local.Remove(registration);
                    _routes.Remove(registration.Path);
                    if (_local.Count > 0)
                        return;
                    _timer.Dispose();
                    _timer = null;
                    _owner?.Stop();
                    _owner = null;
                }
            }

            // Becomes the owner of the public port if it is free, else (re)registers the local prefixes with its owner.
            private void Renew()
            {
                Registration[] local;
                lock (this)
                {
                    local = _local.ToArray();
                    if (_owner == null && local.Length > 0)
                    {
                        var owner = new TcpListener(IPAddress.Any, _port);
                        try
                        {
                            owner.Start();
                            _owner = owner;
                            new Thread(() => Serve(owner)) { IsBackground = true }.Start();
                        }
                        catch (SocketException)
                        {
                        }
                    }
                    if (_owner != null)
                    {
                        foreach (var registration in local)
                            _routes[registration.Path] = registration.PrivatePort;
                        return;
                    }
                }
                foreach (var registration in local)
                {
                    try
                    {
                        using (var client = new WebClient())
                            client.DownloadString($"http://localhost:{_port}{RegisterPath}?path={Uri.EscapeDataString(registration.Path)}&port={registration.PrivatePort}");
                    }
                    catch (WebException)
                    {
                    }
                }
            }

            private void Serve(TcpListener owner)
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = owner.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    ThreadPool.QueueUserWorkItem(_ => Forward(client));
                }
            }

            // Reads the request head, picks the route by path and pipes the connection (one request, Connection: close).
            private void Forward(TcpClient client)
            {
                using (client)
                {
                    try
                    {
                        var stream = client.GetStream();
                        var head = ReadHead(stream);
                        if (head == null)
                            return;
                        var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None).ToList();
                        var target = lines[0].Split(' ').ElementAtOrDefault(1) ?? "/";
                        var path = Uri.UnescapeDataString(target.Split('?')[0]);
                        // Other listeners of the same port register here with their path and
                        // private port. http.sys has no such path, so a request to it is not
                        // routed to any application.
                        if (path.StartsWith(RegisterPath))
                        {
                            var query = target.Substring(target.IndexOf('?') + 1).Split('&')
                                .Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
                            lock (this)
                                _routes[query["path"]] = int.Parse(query["port"]);
                            Reply(stream, "200 OK");
                            return;
                        }
                        KeyValuePair<string, int> route;
                        lock (this)
                            route = _routes.Where(r => (path + "/").StartsWith(r.Key, StringComparison.OrdinalIgnoreCase))
                                .OrderByDescending(r => r.Key.Length).FirstOrDefault();
                        if (route.Key == null)
                        {
                            // A path with no route gets a bare 404 with no body.
                            Reply(stream, "404 Not Found");
                            return;
                        }
                        TcpClient backend;
                        try
                        {
                            backend = new TcpClient("127.0.0.1", route.Value);
                        }
                        catch (SocketException)
                        {
                            // A route whose private port refuses the connection is dropped, and
                            // this request gets 503. The owner learns the route again only if its
                            // listener registers once more.
                            lock (this)
                                _routes.Remove(route.Key);
                            Reply(stream, "503 Service Unavailable");
                            return;
                        }
                        using (backend)
                        {
                            lines.RemoveAll(l => l.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase) || l.Length == 0);
                            // Each connection carries exactly one request: Connection: close is
                            // forced on the backend, and the connection ends when the response
                            // pipe ends. http.sys keeps connections alive across requests.
                            var request = string.Join("\r\n", lines) + "\r\nConnection: close\r\n\r\n";
                            var backendStream = backend.GetStream();
                            var bytes = Encoding.ASCII.GetBytes(request);
                            backendStream.Write(bytes, 0, bytes.Length);
                            var upload = new Thread(() => Pipe(stream, backendStream)) { IsBackground = true };
                            upload.Start();
                            Pipe(backendStream, stream);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            private static string ReadHead(Stream stream)
            {
                var head = new StringBuilder();
                while (!head.ToString().EndsWith("\r\n\r\n"))
                {
                    var b = stream.ReadByte();
                    if (b < 0)
                        return null;
                    head.Append((char)b);
                }
                return head.ToString();
            }

            private static void Reply(Stream stream, string status)
            {
                var bytes = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                stream.Write(bytes, 0, bytes.Length);
            }

            private static void Pipe(Stream from, Stream to)
            {
                var buffer = new byte[8192];
                try
                {
                    int read;
                    while ((read = from.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        to.Write(buffer, 0, read);
                        to.Flush();
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
