// Console program of the PackageServer stand-in (see PackageServer.cs): reads its settings from
// PackageServer.exe.config, each overridable on the command line as key=value, and serves until Ctrl+C.
namespace PackageServer
{
    using System;
    using System.Configuration;
    using System.IO;
    using System.Linq;
    using System.Threading;

    public static class Program
    {
        public static void Main(string[] args)
        {
            var overrides = args.Select(x => x.Split(new[] { '=' }, 2)).Where(x => x.Length == 2).ToDictionary(x => x[0], x => x[1], StringComparer.OrdinalIgnoreCase);
            string Setting(string key) => overrides.TryGetValue(key, out var value) ? value : ConfigurationManager.AppSettings[key];

            var settings = new PackageServerSettings
            {
                Prefix = Setting("prefix"),
                Folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Setting("folder")),
                ClientId = Setting("ClientId"),
                ClientSecret = Setting("ClientSecret"),
                Scopes = Setting("Scopes"),
                Container = Setting("Container"),
                TokenLifetime = int.Parse(Setting("TokenLifetime") ?? "3600")
            };
            Directory.CreateDirectory(settings.Folder);

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };

            using (var server = new PackageServer(settings))
            {
                server.Start();
                Console.WriteLine($"PackageServer listening on {settings.Prefix}, serving {settings.Folder}. Ctrl+C stops it.");
                stop.WaitOne();
            }
        }
    }
}
