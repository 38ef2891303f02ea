// Stand-in for the CassiniDev web server (not served here; Debian's xsp4 does not start on this Mono).
// Serves an ASP.NET application folder on a port: the site runs with Mono's System.Web in its own
// ASP.NET AppDomain (ApplicationHost.CreateApplicationHost, ApplicationBase = the site folder), and an
// HttpListener in the calling domain hands each request (method, URL, every header, body) to it and
// writes back its status, headers and body. Only the members SimsServiceHost calls.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Hosting;

namespace CassiniDev
{
    public class CassiniDevServer
    {
        private readonly object _hostLock = new object();
        private HttpListener _listener;
        private Host _host;
        private string _applicationPath;
        private string _virtualPath;
        private string _rootUrl;

        public void StartServer(string applicationPath, int port, string virtualPath, string hostName)
        {
            StartServer(applicationPath, IPAddress.Loopback, port, virtualPath, hostName);
        }

        public void StartServer(string applicationPath, IPAddress ipAddress, int port, string virtualPath, string hostName)
        {
            _applicationPath = Path.GetFullPath(applicationPath);
            _virtualPath = "/" + virtualPath.Trim('/');

            // The ASP.NET domain loads Host from the site's bin folder.
            var assembly = typeof(Host).Assembly.Location;
            var binCopy = Path.Combine(_applicationPath, "bin", Path.GetFileName(assembly));
            if (!File.Exists(binCopy) || File.GetLastWriteTimeUtc(binCopy) < File.GetLastWriteTimeUtc(assembly))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(binCopy));
                File.Copy(assembly, binCopy, true);
            }

            _host = CreateHost();

            var path = _virtualPath.TrimEnd('/') + "/";
            _listener = new HttpListener();
            if (ipAddress.Equals(IPAddress.Any))
            {
                _listener.Prefixes.Add(string.Format("http://*:{0}{1}", port, path));
            }
            else
            {
                _listener.Prefixes.Add(string.Format("http://{0}:{1}{2}", ipAddress, port, path));
                if (IPAddress.IsLoopback(ipAddress))
                {
                    _listener.Prefixes.Add(string.Format("http://localhost:{0}{1}", port, path));
                }
            }

            _listener.Start();
            _listener.BeginGetContext(OnContext, _listener);
            _rootUrl = string.Format("http://{0}:{1}{2}", string.IsNullOrEmpty(hostName) ? "localhost" : hostName, port, path);
        }

        public void StopServer()
        {
            if (_listener != null)
            {
                _listener.Close();
                _listener = null;
            }

            // The site's ASP.NET domain is not unloaded: Mono 6.8 can hang in that unload, whether System.Web runs it on a
            // pool thread (when it overlaps the unload of the domain that started the server) or the caller waits for it.
            lock (_hostLock)
            {
                _host = null;
            }
        }

        public string NormalizeUrl(string url)
        {
            if (Uri.IsWellFormedUriString(url, UriKind.Absolute))
            {
                return url;
            }

            return _rootUrl + url.TrimStart('/');
        }

        private Host CreateHost()
        {
            return (Host)ApplicationHost.CreateApplicationHost(typeof(Host), _virtualPath, _applicationPath);
        }

        private void OnContext(IAsyncResult result)
        {
            var listener = (HttpListener)result.AsyncState;
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
            }
            catch (Exception)
            {
                context = null;
            }

            if (listener.IsListening)
            {
                listener.BeginGetContext(OnContext, listener);
            }

            if (context != null)
            {
                Serve(context);
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var body = new MemoryStream();
                request.InputStream.CopyTo(body);
                var exchange = new Exchange
                {
                    Verb = request.HttpMethod,
                    RawUrl = request.RawUrl,
                    Protocol = "HTTP/" + request.ProtocolVersion,
                    Headers = request.Headers.AllKeys.Select(name => new[] { name, request.Headers[name] }).ToArray(),
                    Body = body.ToArray(),
                    LocalAddress = request.LocalEndPoint.Address.ToString(),
                    LocalPort = request.LocalEndPoint.Port,
                    RemoteAddress = request.RemoteEndPoint.Address.ToString(),
                    RemotePort = request.RemoteEndPoint.Port
                };

                exchange = Process(exchange);

                response.StatusCode = exchange.Status;
                response.StatusDescription = exchange.StatusDescription;
                foreach (var header in exchange.ResponseHeaders)
                {
                    switch (header[0].ToLowerInvariant())
                    {
                        case "content-length":
                        case "transfer-encoding":
                        case "connection":
                        case "keep-alive":
                        case "server":
                        case "date":
                            break;
                        case "content-type":
                            response.ContentType = header[1];
                            break;
                        default:
                            response.Headers.Add(header[0], header[1]);
                            break;
                    }
                }

                response.ContentLength64 = exchange.ResponseBody.Length;
                response.OutputStream.Write(exchange.ResponseBody, 0, exchange.ResponseBody.Length);
                response.Close();
            }
            catch (Exception)
            {
                response.Abort();
            }
        }

        private Exchange Process(Exchange exchange)
        {
            Host host;
            lock (_hostLock)
            {
                host = _host;
            }

            try
            {
                return host.ProcessRequest(exchange);
            }
            catch (AppDomainUnloadedException)
            {
                // ASP.NET unloads its domain when the site's files change: start it again.
                lock (_hostLock)
                {
                    if (_host == host)
                    {
                        _host = CreateHost();
                    }

                    host = _host;
                }

                return host.ProcessRequest(exchange);
            }
        }
    }
}
