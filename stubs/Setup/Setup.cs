// Stand-in for the product's setup (SSM Setup Files\setup.exe, the bootstrapper and its MSI),
// which can't be had here. It plays the Windows Installer's part and no more: it lays the built
// program into the install folder, records InstalledTo under HKLM\SOFTWARE\SIMS\SIMSServicesManager
// (Mono's registry), registers the SIMSServicesManager service with the service control manager
// stand-in, and runs the custom-action helpers (SimsServiceHost.Installers.CustomAction) in the order an install, an upgrade (the
// installed product's uninstall, then the install) or an uninstall runs them.
//   setup.exe [/uninstall] [/source:<program folder>] [/target:<install folder>] [/datastore:<folder>]
// The program folder defaults to SETUP_SOURCE, else "SIMS Services Manager" beside setup.exe.
// A given install folder or data store reaches the custom actions as the installer hands them
// on (%TEMP%\InstallDir.txt); otherwise they resolve them themselves.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using Microsoft.Win32;
using SimsServiceHost.Installers.CustomAction;

namespace Setup
{
    public static class Program
    {
        private const string ServiceName = "SIMSServicesManager";
        private const string ProductKey = @"SOFTWARE\SIMS\SIMSServicesManager";
        private static readonly string InstallDirFile = Path.Combine(Path.GetTempPath(), "InstallDir.txt");

        // Started by the installer app as "...\SSM Setup Files\setup.exe", Mono takes the folder before the
        // last '/' for the application base: the assemblies beside this program are found here instead.
        private static readonly string Here = Path.GetDirectoryName(typeof(Program).Assembly.Location.Replace('\\', Path.DirectorySeparatorChar));

        public static int Main(string[] args)
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                var file = Path.Combine(Here, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(file) ? Assembly.LoadFrom(file) : null;
            };
            return Run(args);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Run(string[] args)
        {
            try
            {
                var source = Option(args, "source") ?? Environment.GetEnvironmentVariable("SETUP_SOURCE");
                source = string.IsNullOrEmpty(source) ? Path.Combine(Here, "SIMS Services Manager") : source;

                var installed = !string.IsNullOrEmpty(Constants.InstallLocation);
                if (args.Contains("/uninstall", StringComparer.OrdinalIgnoreCase))
                {
                    if (installed)
                        Uninstall(false);
                    return 0;
                }

                var target = Option(args, "target");
                var dataStore = Option(args, "datastore");
                if (!installed && (target != null || dataStore != null) && !File.Exists(InstallDirFile))
                    File.WriteAllLines(InstallDirFile, new[] { target ?? ProgramDataFolder.SetInstallDir(), dataStore ?? Constants.DefaultDataStore });

                if (installed)
                    Uninstall(true);
                Install(source, Here);
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                return 1;
            }
        }

        private static void Install(string source, string here)
        {
            if (!File.Exists(Path.Combine(source, "SimsServiceHost.Service.exe")))
                throw new FileNotFoundException($"No program to install in {source}");

            var installDir = ProgramDataFolder.SetInstallDir();
            Console.WriteLine($"Installing {source} into {installDir}");
            CopyFolder(source, installDir);
            var iniParser = Path.Combine(installDir, "INIFileParser.dll");
            if (!File.Exists(iniParser))
                File.Copy(Path.Combine(here, "INIFileParser.dll"), iniParser);

            using (var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = hive.CreateSubKey(ProductKey))
                key.SetValue("InstalledTo", installDir);
            ServiceControlManager.Create(ServiceName, "SIMS Services Manager", Path.Combine(installDir, "SimsServiceHost.Service.exe"));

            SettingsService.SetDataStoreConfigSetting();
            var dataStore = SettingsService.ReadDataStoreConfigSetting(installDir);
            Directory.CreateDirectory(dataStore);
            var programData = new ProgramDataFolder();
            programData.After(dataStore);
            programData.DeleteSelfUpdateFolder(dataStore);
            var settings = new SettingsService();
            settings.UpdateProxySettings(installDir, dataStore);
            settings.AddRegisteredSchool(installDir, dataStore);
            new Service().Start();
        }

        private static void Uninstall(bool upgrading)
        {
            var installedTo = Constants.InstallLocation;
            Console.WriteLine($"Uninstalling {installedTo}");
            var programData = new ProgramDataFolder();
            if (upgrading)
                programData.Before();

            new Service().Stop();
            var dataStore = SettingsService.ReadDataStoreConfigSetting(installedTo);
            dataStore = string.IsNullOrEmpty(dataStore) ? Constants.DefaultDataStore : dataStore;
            programData.DeleteSelfUpdateFolder(dataStore);
            programData.Delete(dataStore);

            if (Directory.Exists(installedTo))
                ProgramDataFolder.DeleteDirectory(installedTo);
            ServiceControlManager.Delete(ServiceName);
            using (var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                hive.DeleteSubKeyTree(ProductKey, false);
        }

        private static string Option(string[] args, string name)
        {
            var prefix = "/" + name + ":";
            var arg = args.FirstOrDefault(a => a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            return arg?.Substring(prefix.Length);
        }

        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            foreach (var folder in Directory.GetDirectories(from))
                CopyFolder(folder, Path.Combine(to, Path.GetFileName(folder)));
        }
    }
}
