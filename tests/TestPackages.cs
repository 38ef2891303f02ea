/*
 * These helpers compile package source strings at test time with CSharpCodeProvider, producing
 * TestPackage.dll beside copies of the SDK assemblies. The result is a package folder laid out the
 * way the host installs packages. Usings is prepended to the two SDK-based packages; it adds the
 * assembly-level Service attribute and a Report helper. Report posts ServiceMessages through
 * EventAggregator, tagged with the current AppDomain name, so tests can tell which domain a
 * lifecycle call ran in. HostedService omits Usings and reports nothing. Build throws with all
 * compiler errors joined when compilation fails.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using Microsoft.CSharp;

namespace SimsServicesManager.Tests
{
    /// <summary>
    /// Builds small packages written against the package SDK into folders of their own, as the host installs them.
    /// Each package reports what happens to it as ServiceMessages (Category: Started, Stopped, Disposed).
    /// </summary>
    internal static class TestPackages
    {
        /// <summary>
        /// Report serializes a JSON object with Domain and Detail fields as the message text, under
        /// the given category.
        /// </summary>
        private const string Usings = @"
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using SimsService.Events;
using SimsService.Messaging;
using SimsService.Package;
using SimsService.Package.Configuration;
using SimsService.Package.Configuration.Models;
using SimsService.Package.Configuration.Models.JsonConverters;
using SimsService.Package.Configuration.ObscureObject.Attributes;
using SimsService.Package.Models;

[assembly: SimsService.Service]

public static class Report
{
    public static void Send(string category, object detail)
    {
        EventAggregator.SendMessage(new ServiceMessage
        {
            Category = category,
            Message = JsonConvert.SerializeObject(new { Domain = AppDomain.CurrentDomain.FriendlyName, Detail = detail })
        });
    }
}
";

        /// <summary>A "Service" package: an AbstractHostedService subclass.</summary>
        public const string HostedService = @"
using System.Collections.Generic;
using SimsService.Shared.Implementation;
using SimsService.Shared.SDK;
public class TestHostedService : AbstractHostedService
{
    public override string FullyQualifiedName { get { return ""test.service""; } }
    public override string Name { get { return ""Test service""; } }
    public override void Start(string localDataFolder, IEnumerable<SimsInstallation> simsInstallations) { }
    public override void Stop() { }
}";

        /// <summary>
        /// Start reports the school names of the installations it receives; Stop and Dispose each
        /// report with no detail.
        /// </summary>
        public const string ServicePackage = Usings + @"
public class TestPackage : Service
{
    public override string FullyQualifiedName { get { return ""test.package""; } }
    public override string Name { get { return ""Test package""; } }
    public override void Start(string localDataFolder, IEnumerable<SimsInstallation> simsInstallations)
    {
        Report.Send(""Started"", simsInstallations.Select(s => s.SchoolName));
    }
    public override void Stop() { Report.Send(""Stopped"", null); }
    public override void Dispose() { Report.Send(""Disposed"", null); }
}";

        /// <summary>
        /// The Password property carries the Encryptor converter and the Obscure attribute; Start
        /// reports each school config's Uid, Name and Password as the package receives them.
        /// </summary>
        public const string ConfigurationPackage = Usings + @"
public class TestConfig : ConfigModel
{
    public string Name { get; set; }
    [JsonConverter(typeof(Encryptor))]
    [Obscure]
    public string Password { get; set; }
}

public class TestConfigurationPackage : ConfigurationService<TestConfig>
{
    public override string FullyQualifiedName { get { return ""test.configuration.package""; } }
    public override string Name { get { return ""Test configuration package""; } }
    public override void Start(string localDataFolder, IEnumerable<SimsInstallation> simsInstallations, SchoolsConfigModel<TestConfig> configModel)
    {
        Report.Send(""Started"", configModel.SchoolConfigs.Select(s => new { s.Uid, s.Config.Name, s.Config.Password }));
    }
    public override void Stop() { Report.Send(""Stopped"", null); }
    public override void Dispose() { Report.Send(""Disposed"", null); }
}";

        /// <summary>
        /// These SDK assemblies are copied and referenced when Build is given no explicit list.
        /// </summary>
        private static readonly string[] Framework =
        {
            "SimsService.dll", "SimsService.Package.dll", "SimsService.Package.Configuration.dll", "Newtonsoft.Json.dll", "log4net.dll"
        };

        /// <summary>
        /// Copies the SDK into the folder and compiles the package source there.
        /// </summary>
        public static void Build(string folder, string source, params string[] framework)
        {
            // An empty params array falls back to the default Framework list.
            framework = framework.Length > 0 ? framework : Framework;
            Directory.CreateDirectory(folder);
            var binFolder = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var file in framework)
            {
                // Overwriting lets Build run again into the same folder.
                File.Copy(Path.Combine(binFolder, file), Path.Combine(folder, file), true);
            }

            // The .NET assemblies are referenced by name and the copied SDK files by full path,
            // and the output assembly is written into the package folder.
            var parameters = new CompilerParameters(new[] { "System.dll", "System.Core.dll", "System.ComponentModel.DataAnnotations.dll" }
                .Concat(framework.Select(f => Path.Combine(folder, f))).ToArray(), Path.Combine(folder, "TestPackage.dll"));
            using (var compiler = new CSharpCodeProvider())
            {
                var result = compiler.CompileAssemblyFromSource(parameters, source);
                if (result.Errors.HasErrors)
                {
                    throw new InvalidOperationException(string.Join(Environment.NewLine, result.Errors.Cast<CompilerError>()));
                }
            }
        }
    }
}
