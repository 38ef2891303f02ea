// Stand-in for the SignalR 2 server (Microsoft.AspNet.SignalR.Core): hubs over the SignalR 2 HTTP protocol with the
// server-sent events and long polling transports (negotiate, connect, reconnect, poll, start, send, abort, ping),
// JSONP when enabled, and broadcasts to all connections. Only what SignalRHubStartup and ConfigurationHub call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net;
using Microsoft.AspNet.SignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR
{
    public class HubConfiguration
    {
        public bool EnableJSONP { get; set; }
    }

    public abstract class Hub
    {
        /// <summary>
        /// Only All is offered here, whereas the library's Clients also has Caller, Others, Group
        /// and more.
        /// </summary>
        public HubClients Clients { get; internal set; }
    }

    public class HubClients
    {
        internal HubClients(string hubName, Func<IEnumerable<Connection>> all)
        {
            All = new ClientProxy(hubName, all);
        }

        /// <summary>Every connected client: All.method(args) sends {H, M, A} to each.</summary>
        public dynamic All { get; }
    }

    internal class ClientProxy : System.Dynamic.DynamicObject
    {
        private readonly string _hubName;
        private readonly Func<IEnumerable<Connection>> _connections;

        public ClientProxy(string hubName, Func<IEnumerable<Connection>> connections)
        {
            _hubName = hubName;
            _connections = connections;
        }

        public override bool TryInvokeMember(System.Dynamic.InvokeMemberBinder binder, object[] args, out object result)
        {
            var message = new JObject { ["H"] = _hubName, ["M"] = binder.Name, ["A"] = JArray.FromObject(args) };
            foreach (var connection in _connections())
                connection.Enqueue(message);
            // Each client call gives null in this stub, whereas in the library it gives a Task.
            result = null;
            return true;
        }
    }

    internal class Connection
    {
        private readonly List<JToken> _pending = new List<JToken>();
        private long _cursor;
        public bool Closed;

        public void Enqueue(JToken message)
        {
            lock (this)
            {
                _pending.Add(message);
                _cursor++;
                Monitor.PulseAll(this);
            }
        }

        /// <summary>Waits up to timeout for messages and takes them: {"C": cursor, "M": [...]}.</summary>
        public JObject Take(int timeout)
        {
            lock (this)
            {
                if (_pending.Count == 0 && !Closed)
                    Monitor.Wait(this, timeout);
                var result = new JObject { ["C"] = _cursor.ToString(), ["M"] = new JArray(_pending) };
                _pending.Clear();
                return result;
            }
        }

        public void Close()
        {
            lock (this)
            {
                Closed = true;
                Monitor.PulseAll(this);
            }
        }
    }

    internal class HubDispatcher
    {
        private readonly HubConfiguration _configuration;
        private readonly Dictionary<string, Connection> _connections = new Dictionary<string, Connection>();
        private readonly Dictionary<string, Type> _hubs;

        public HubDispatcher(HubConfiguration configuration)
        {
            _configuration = configuration;
            _hubs = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(a =>
                {
                    try { return a.GetTypes(); }
                    catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
                })
                .Where(t => typeof(Hub).IsAssignableFrom(t) && !t.IsAbstract)
                .ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);
        }

        private IEnumerable<Connection> All()
        {
            lock (_connections)
                return _connections.Values.ToList();
        }

        public void Process(global::Owin.OwinContext context)
        {
            var request = context.Http.Request;
            var response = context.Http.Response;
            var query = request.QueryString;
            var action = context.Path.Trim('/').ToLowerInvariant();
            if (action == "negotiate")
            {
                // The connection token is the bare connection id here, whereas the library's
                // ConnectionToken is a protected string that carries the id and the user's
                // identity.
                var id = Guid.NewGuid().ToString();
                lock (_connections)
                    _connections[id] = new Connection();
                // KeepAliveTimeout is null, so clients send and expect no keep-alives, whereas the
                // library sends 20 seconds by default and writes keep-alive messages.
                Reply(context, new JObject
                {
                    ["Url"] = context.PathBase,
                    ["ConnectionToken"] = id,
                    ["ConnectionId"] = id,
                    ["KeepAliveTimeout"] = null,
                    ["DisconnectTimeout"] = 30.0,
                    ["ConnectionTimeout"] = 110.0,
                    ["TryWebSockets"] = false,
                    ["ProtocolVersion"] = query["clientProtocol"] ?? "1.5",
                    ["TransportConnectTimeout"] = 5.0,
                    ["LongPollDelay"] = 0.0
                });
                return;
            }
            if (action == "ping")
            {
                Reply(context, new JObject { ["Response"] = "pong" });
                return;
            }
            Connection connection;
            lock (_connections)
                _connections.TryGetValue(query["connectionToken"] ?? "", out connection);
            var transport = query["transport"];
            // Only server-sent events and long polling are accepted, whereas the library also
            // serves webSockets and foreverFrame.
            if (connection == null || (transport != "serverSentEvents" && transport != "longPolling"))
            {
                response.StatusCode = 400;
                return;
            }
            switch (action)
            {
                case "connect":
                case "reconnect":
                    if (transport == "serverSentEvents")
                    {
                        Stream(context, connection, action == "connect");
                        return;
                    }
                    // A long poll here comes back empty after 20 seconds, well before the
                    // 110-second ConnectionTimeout sent in negotiate, which the library holds a
                    // poll for, and the client then polls again.
                    Reply(context, action == "connect" ? new JObject { ["C"] = "0", ["S"] = 1, ["M"] = new JArray() } : connection.Take(20000));
                    return;
                case "poll":
                    Reply(context, connection.Take(20000));
                    return;
                case "start":
                    Reply(context, new JObject { ["Response"] = "started" });
                    return;
                case "send":
                    var data = query["data"];
                    // the form is read without System.Web's HttpUtility: on Mono its ParseQueryString swaps the host domain's configuration for ASP.NET's
                    if (data == null)
                        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                            data = reader.ReadToEnd().Split('&').Select(x => x.Split('=')).Where(x => x[0] == "data").Select(x => WebUtility.UrlDecode(x[1])).FirstOrDefault();
                    Reply(context, Invoke(JObject.Parse(data)));
                    return;
                case "abort":
                    lock (_connections)
                        _connections.Remove(query["connectionToken"]);
                    connection.Close();
                    return;
            }
            response.StatusCode = 404;
        }

        // Server-sent events: "initialized", the init message (S=1), then each batch of messages until the client goes.
        private void Stream(global::Owin.OwinContext context, Connection connection, bool initialise)
        {
            var response = context.Http.Response;
            response.ContentType = "text/event-stream";
            response.AddHeader("Cache-Control", "no-cache");
            var output = response.OutputStream;
            Action<string> write = text =>
            {
                var bytes = Encoding.UTF8.GetBytes("data: " + text + "\n\n");
                output.Write(bytes, 0, bytes.Length);
                output.Flush();
            };
            write("initialized");
            if (initialise)
                write(new JObject { ["C"] = "0", ["S"] = 1, ["M"] = new JArray() }.ToString(Formatting.None));
            try
            {
                while (!connection.Closed)
                {
                    var messages = connection.Take(10000);
                    if (((JArray)messages["M"]).Count > 0)
                        write(messages.ToString(Formatting.None));
                }
            }
            catch (Exception)
            {
                lock (_connections)
                    foreach (var key in _connections.Where(c => c.Value == connection).Select(c => c.Key).ToList())
                        _connections.Remove(key);
            }
        }

        // A hub invocation {"H": hub, "M": method, "A": [args], "I": id} answered with {"I": id[, "R": result | "E": error]}.
        private JObject Invoke(JObject invocation)
        {
            var result = new JObject { ["I"] = invocation["I"] };
            try
            {
                // Hubs are found by class name only, without regard to case, whereas the library
                // also honours a HubName attribute.
                var hubType = _hubs[(string)invocation["H"]];
                var args = (JArray)invocation["A"] ?? new JArray();
                var method = hubType.GetMethods().First(m => m.Name.Equals((string)invocation["M"], StringComparison.OrdinalIgnoreCase)
                                                            && m.GetParameters().Length == args.Count);
                var hub = (Hub)Activator.CreateInstance(hubType);
                hub.Clients = new HubClients(hubType.Name, All);
                var value = method.Invoke(hub, method.GetParameters().Select((p, i) => args[i].ToObject(p.ParameterType)).ToArray());
                if (method.ReturnType != typeof(void))
                    result["R"] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            }
            catch (Exception e)
            {
                // The exception's own message always goes back to the client, whereas the library
                // sends a generic error unless EnableDetailedErrors is set.
                result["E"] = (e.InnerException ?? e).Message;
            }
            return result;
        }

        private void Reply(global::Owin.OwinContext context, JObject json)
        {
            var callback = context.Http.Request.QueryString["callback"];
            var text = json.ToString(Formatting.None);
            var response = context.Http.Response;
            if (_configuration.EnableJSONP && !string.IsNullOrEmpty(callback))
            {
                text = callback + "(" + text + ");";
                response.ContentType = "application/javascript; charset=UTF-8";
            }
            else
            {
                response.ContentType = "application/json; charset=UTF-8";
            }
            var bytes = Encoding.UTF8.GetBytes(text);
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}

namespace Owin
{
    public static class OwinExtensions
    {
        public static IAppBuilder RunSignalR(this IAppBuilder app, HubConfiguration configuration)
        {
            var dispatcher = new HubDispatcher(configuration);
            return app.Use((context, next) => dispatcher.Process(context));
        }
    }
}
