// Part of the CassiniDev stand-in: the System.Web worker request for one HTTP request. It gives
// ASP.NET the request's method, path, query, every header and body, and gathers the status,
// headers and body that ASP.NET sends back.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using Microsoft.Win32.SafeHandles;

namespace CassiniDev
{
    internal class WorkerRequest : SimpleWorkerRequest
    {
        private readonly Exchange _exchange;
        private readonly string _path;
        private readonly MemoryStream _responseBody = new MemoryStream();
        public readonly ManualResetEvent Completed = new ManualResetEvent(false);

        public WorkerRequest(Exchange exchange)
            : base(Page(exchange), Query(exchange), TextWriter.Null)
        {
            _exchange = exchange;
            _path = Uri.UnescapeDataString(exchange.RawUrl.Split('?')[0]);
        }

        private static string Page(Exchange exchange)
        {
            var path = Uri.UnescapeDataString(exchange.RawUrl.Split('?')[0]);
            var appPath = HttpRuntime.AppDomainAppVirtualPath.TrimEnd('/');
            return path.Length > appPath.Length ? path.Substring(appPath.Length).TrimStart('/') : "";
        }

        private static string Query(Exchange exchange)
        {
            var index = exchange.RawUrl.IndexOf('?');
            return index < 0 ? "" : exchange.RawUrl.Substring(index + 1);
        }

        private string Header(string name)
        {
            var header = _exchange.Headers.FirstOrDefault(h => string.Equals(h[0], name, StringComparison.OrdinalIgnoreCase));
            return header == null ? null : header[1];
        }

        public override string GetHttpVerbName() { return _exchange.Verb; }
        public override string GetHttpVersion() { return _exchange.Protocol; }
        public override string GetRawUrl() { return _exchange.RawUrl; }
        public override string GetUriPath() { return _path; }
        public override string GetFilePath() { return _path; }
        /// <summary>
        /// Cassini splits extra path info off the file path. This stub never does, so all of _path
        /// is the file path and path info is always empty.
        /// </summary>
        public override string GetPathInfo() { return ""; }
        public override string GetLocalAddress() { return _exchange.LocalAddress; }
        public override int GetLocalPort() { return _exchange.LocalPort; }
        public override string GetRemoteAddress() { return _exchange.RemoteAddress; }
        public override int GetRemotePort() { return _exchange.RemotePort; }

        public override string GetServerName()
        {
            var host = Header("Host");
            return string.IsNullOrEmpty(host) ? _exchange.LocalAddress : host.Split(':')[0];
        }

        public override string GetKnownRequestHeader(int index)
        {
            return Header(GetKnownRequestHeaderName(index));
        }

        public override string GetUnknownRequestHeader(string name)
        {
            return Header(name);
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            return _exchange.Headers.Where(h => GetKnownRequestHeaderIndex(h[0]) < 0).ToArray();
        }

        public override byte[] GetPreloadedEntityBody() { return _exchange.Body; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        /// <summary>
        /// Cassini reads any body not yet received from the connection here. This stub has the
        /// whole body preloaded from the exchange, so this always reads 0 bytes.
        /// </summary>
        public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            _exchange.Status = statusCode;
            _exchange.StatusDescription = statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            _exchange.ResponseHeaders.Add(new[] { GetKnownResponseHeaderName(index), value });
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            _exchange.ResponseHeaders.Add(new[] { name, value });
        }

        public override void SendResponseFromMemory(byte[] data, int length)
        {
            _responseBody.Write(data, 0, length);
        }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (var file = File.OpenRead(filename))
            {
                SendResponseFromStream(file, offset, length);
            }
        }

        public override void SendResponseFromFile(IntPtr handle, long offset, long length)
        {
            using (var file = new FileStream(new SafeFileHandle(handle, false), FileAccess.Read))
            {
                SendResponseFromStream(file, offset, length);
            }
        }

        private void SendResponseFromStream(Stream stream, long offset, long length)
        {
            stream.Seek(offset, SeekOrigin.Begin);
            var buffer = new byte[length < 0 ? stream.Length - offset : length];
            var read = 0;
            while (read < buffer.Length)
            {
                var count = stream.Read(buffer, read, buffer.Length - read);
                if (count == 0)
                {
                    break;
                }

                read += count;
            }

            _responseBody.Write(buffer, 0, read);
        }

        // ASP.NET ends a request with EndOfRequest, and one it fails early with a final flush and CloseConnection.
        public override void FlushResponse(bool finalFlush)
        {
            if (finalFlush)
            {
                EndOfRequest();
            }
        }

        public override void CloseConnection()
        {
            EndOfRequest();
        }

        public override void EndOfRequest()
        {
            _exchange.ResponseBody = _responseBody.ToArray();
            Completed.Set();
        }
    }
}
