// Stand-in for the remote package server, the identity server and the package-download API that
// the host calls (keys packageServer, IdentityServer.BaseUrl, IdentityServer.Scopes, ClientId,
// ClientSecret, SSMPackageModuleBlobService.BaseUrl, SSMPackageModuleBlobService.PackageDownload,
// PackageDownloadContainer). One HttpListener on loopback serves, from a folder of package zips:
//   GET  {prefix}packages/packages.json        the ServerIndex built from each zip's manifest.subservice
//   GET  {prefix}packages/<name>.html|.zip     release notes and the zips themselves
//   POST {prefix}connect/token                 client-credentials grant, a fresh bearer token
//   GET  {prefix}api/PackageDownload?packageName=<vqn>.zip&blobName=<container>
//                                              the zip's URL, JSON-quoted; a valid bearer token is required
// It licenses nothing: licences come from the schools' SIMS databases only.
namespace PackageServer
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class PackageServerSettings
    {
        public string Prefix { get; set; }
        public string Folder { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string Scopes { get; set; }
        public string Container { get; set; }
        public int TokenLifetime { get; set; } = 3600;
    }

    public class PackageServer : IDisposable
    {
        private readonly PackageServerSettings _settings;
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, DateTime> _tokens = new ConcurrentDictionary<string, DateTime>();
        private readonly string _basePath;
        private Thread _thread;

        public PackageServer(PackageServerSettings settings)
        {
            _settings = settings;
            var prefix = settings.Prefix.EndsWith("/") ? settings.Prefix : settings.Prefix + "/";
            _listener.Prefixes.Add(prefix);
            _basePath = new Uri(prefix.Replace("://+", "://localhost").Replace("://*", "://localhost")).AbsolutePath;
        }

        public void Start()
        {
            _listener.Start();
            _thread = new Thread(Listen) { IsBackground = true, Name = "PackageServer" };
            _thread.Start();
        }

        public void Dispose()
        {
            if (_listener.IsListening)
            {
                _listener.Stop();
            }

            _listener.Close();
        }

        private void Listen()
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

                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var path = request.Url.AbsolutePath;
                path = path.StartsWith(_basePath, StringComparison.OrdinalIgnoreCase) ? path.Substring(_basePath.Length) : path;
                path = Uri.UnescapeDataString(path);

                if (request.HttpMethod == "POST" && path.Equals("connect/token", StringComparison.OrdinalIgnoreCase))
                {
                    Token(request, response);
                }
                else if (request.HttpMethod == "GET" && path.Equals("api/PackageDownload", StringComparison.OrdinalIgnoreCase))
                {
                    DownloadUrl(request, response);
                }
                else if (request.HttpMethod == "GET" && path.Equals("packages/packages.json", StringComparison.OrdinalIgnoreCase))
                {
                    Write(response, 200, "application/json", ServerIndex().ToString(Formatting.None));
                }
                else if (request.HttpMethod == "GET" && path.StartsWith("packages/", StringComparison.OrdinalIgnoreCase))
                {
                    PackageFile(path.Substring("packages/".Length), response);
                }
                else
                {
                    Write(response, 404, "text/plain", "Not found");
                }

                Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.HttpMethod} {request.Url.PathAndQuery} {response.StatusCode}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.HttpMethod} {request.Url.PathAndQuery} failed: {ex.Message}");
                try
                {
                    Write(response, 500, "text/plain", ex.Message);
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                response.Close();
            }
        }

        private void Token(HttpListenerRequest request, HttpListenerResponse response)
        {
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }

            var form = body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split(new[] { '=' }, 2))
                .GroupBy(pair => Decode(pair[0]))
                .ToDictionary(group => group.Key, group => group.First().Length > 1 ? Decode(group.First()[1]) : string.Empty);

            string Field(string name) => form.TryGetValue(name, out var value) ? value : null;

            if (Field("grant_type") != "client_credentials")
            {
                Write(response, 400, "application/json", "{\"error\":\"unsupported_grant_type\"}");
                return;
            }

            // The client id and secret are read from the form body only, whereas OAuth 2.0 token
            // endpoints also take them in an HTTP Basic Authorization header.
            if (Field("client_id") != _settings.ClientId || Field("client_secret") != _settings.ClientSecret)
            {
                Write(response, 401, "application/json", "{\"error\":\"invalid_client\"}");
                return;
            }

            var allowed = (_settings.Scopes ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var requested = (Field("scope") ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (requested.Any(scope => !allowed.Contains(scope)))
            {
                Write(response, 400, "application/json", "{\"error\":\"invalid_scope\"}");
                return;
            }

            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }

            var token = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            foreach (var expired in _tokens.Where(x => x.Value <= DateTime.UtcNow).Select(x => x.Key).ToList())
            {
                _tokens.TryRemove(expired, out _);
            }

            _tokens[token] = DateTime.UtcNow.AddSeconds(_settings.TokenLifetime);

            var answer = new JObject
            {
                ["access_token"] = token,
                ["expires_in"] = _settings.TokenLifetime,
                ["token_type"] = "Bearer",
                ["scope"] = string.Join(" ", requested.Length > 0 ? requested : allowed)
            };
            Write(response, 200, "application/json", answer.ToString(Formatting.None));
        }

        private void DownloadUrl(HttpListenerRequest request, HttpListenerResponse response)
        {
            var authorization = request.Headers["Authorization"] ?? string.Empty;
            var token = authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? authorization.Substring(7).Trim() : null;
            if (token == null || !_tokens.TryGetValue(token, out var expiry) || expiry <= DateTime.UtcNow)
            {
                response.AddHeader("WWW-Authenticate", "Bearer error=\"invalid_token\"");
                Write(response, 401, "text/plain", "A valid bearer token is required");
                return;
            }

            var packageName = request.QueryString["packageName"];
            var package = request.QueryString["blobName"] == _settings.Container
                ? Packages().FirstOrDefault(x => string.Equals(x.Item2["FullyQualifiedName"] + "." + VersionText(x.Item2["Version"]) + ".zip", packageName, StringComparison.OrdinalIgnoreCase))
                : null;
            if (package == null)
            {
                Write(response, 404, "text/plain", $"No package {packageName} in container {request.QueryString["blobName"]}");
                return;
            }

            var url = $"{request.Url.GetLeftPart(UriPartial.Authority)}{_basePath}packages/{Uri.EscapeDataString(Path.GetFileName(package.Item1))}";
            Write(response, 200, "application/json", JsonConvert.SerializeObject(url));
        }

        private void PackageFile(string name, HttpListenerResponse response)
        {
            var extension = Path.GetExtension(name).ToLowerInvariant();
            var file = Path.Combine(_settings.Folder, name);
            if (Path.GetFileName(name) != name || (extension != ".zip" && extension != ".html") || !File.Exists(file))
            {
                Write(response, 404, "text/plain", "Not found");
                return;
            }

            response.StatusCode = 200;
            response.ContentType = extension == ".zip" ? "application/zip" : "text/html; charset=utf-8";
            using (var stream = File.OpenRead(file))
            {
                response.ContentLength64 = stream.Length;
                stream.CopyTo(response.OutputStream);
            }
        }

        private JObject ServerIndex()
        {
            var packages = Packages().ToList();
            return new JObject
            {
                ["Packages"] = new JArray(packages.Select(x => x.Item2)),
                ["ModifiedOn"] = packages.Count > 0 ? packages.Max(x => File.GetLastWriteTimeUtc(x.Item1)) : DateTime.UtcNow
            };
        }

        /// <summary>The folder's zips, each with the PackageInfo built from its manifest.subservice.</summary>
        private System.Collections.Generic.IEnumerable<Tuple<string, JObject>> Packages()
        {
            if (!Directory.Exists(_settings.Folder))
            {
                yield break;
            }

            foreach (var file in Directory.GetFiles(_settings.Folder, "*.zip").OrderBy(x => x, StringComparer.Ordinal))
            {
                JObject info;
                try
                {
                    info = PackageInfo(file);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Skipping {file}: {ex.Message}");
                    continue;
                }

                yield return Tuple.Create(file, info);
            }
        }

        private static JObject PackageInfo(string zipFile)
        {
            JObject manifest;
            using (var zip = ZipFile.OpenRead(zipFile))
            {
                var entry = zip.Entries.FirstOrDefault(x => x.FullName.Equals("manifest.subservice", StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidDataException("no manifest.subservice at the zip root");
                using (var reader = new StreamReader(entry.Open()))
                {
                    manifest = JObject.Parse(reader.ReadToEnd());
                }
            }

            var fullyQualifiedName = (string)manifest["FullyQualifiedName"];
            var version = Version(manifest["Version"]);
            if (string.IsNullOrEmpty(fullyQualifiedName) || version == null || string.IsNullOrEmpty((string)manifest["Type"]))
            {
                throw new InvalidDataException("the manifest lacks FullyQualifiedName, Version or Type");
            }

            var info = new JObject
            {
                ["FullyQualifiedName"] = fullyQualifiedName,
                ["Name"] = (string)manifest["FriendlyName"] ?? fullyQualifiedName,
                ["Version"] = version,
                ["MinimumSimsVersion"] = Version(manifest["MinimumSimsVersion"]),
                ["MaximumSimsVersion"] = Version(manifest["MaximumSimsVersion"]),
                ["Type"] = (string)manifest["Type"],
                ["ForceInstall"] = (bool?)manifest["ForceInstall"] ?? false,
                ["ForceUpdate"] = (bool?)manifest["ForceUpdate"] ?? false,
                ["Patches"] = manifest["RequiredPatches"] as JArray ?? new JArray()
            };

            // The SIMS version window and the force flags are taken from the manifest where it has them.
            foreach (var unset in info.Properties().Where(x => x.Value.Type == JTokenType.Null).ToList())
            {
                unset.Remove();
            }

            return info;
        }

        /// <summary>A manifest version, written either "a.b.c.d" or as an object, in the object form that both the host's JSON readers take.</summary>
        private static JObject Version(JToken token)
        {
            var text = token is JObject parts
                ? $"{(int?)parts["MajorVersion"] ?? 0}.{(int?)parts["MajorVersionRevision"] ?? 0}.{(int?)parts["MinorVersion"] ?? 0}.{(int?)parts["MinorVersionRevision"] ?? 0}"
                : token?.Type == JTokenType.String ? (string)token : null;
            if (text == null || !System.Version.TryParse(text, out var version) || version.Revision < 0)
            {
                return null;
            }

            return new JObject
            {
                ["MajorVersion"] = version.Major,
                ["MajorVersionRevision"] = version.Minor,
                ["MinorVersion"] = version.Build,
                ["MinorVersionRevision"] = version.Revision
            };
        }

        private static string VersionText(JToken version)
        {
            return $"{version["MajorVersion"]}.{version["MajorVersionRevision"]}.{version["MinorVersion"]}.{version["MinorVersionRevision"]}";
        }

        private static string Decode(string value)
        {
            return Uri.UnescapeDataString(value.Replace('+', ' '));
        }

        private static void Write(HttpListenerResponse response, int status, string contentType, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
