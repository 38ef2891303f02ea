/*
 * Reads and writes the dataStoreLocation appSetting in the config of SimsServiceHost.Service.exe.
 * It also runs setup steps by calling SimsSettings methods in the SimsServiceHost.Domain.dll found
 * in the install folder's SimsServiceHost subfolder. Before each of these reflective calls,
 * INIFileParser.dll from the install folder is loaded into the process with LoadFrom.
 * UpdateProxySettings, AddRegisteredSchool and the two config-setting methods log errors rather
 * than rethrowing them, whereas LoadIniParser and RemoteAssemblyMethodCaller let errors propagate.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace SimsServiceHost.Installers.CustomAction
{
    public class SettingsService
    {

        public void UpdateProxySettings(string installLocation, string dataStore)
        {
            // The incoming installLocation and dataStore arguments are replaced. The install
            // folder comes from the registry, and the data store comes from the service config,
            // falling back to the default when that read returns empty.
            installLocation = Constants.InstallLocation;

            var storedStore = ReadDataStoreConfigSetting(installLocation);
            dataStore = string.IsNullOrEmpty(storedStore) ? Constants.DefaultDataStore : storedStore;

            Logger.Write($"Update Proxy Settings - Datastore Location {dataStore}");
            Logger.Write($"Update Proxy Settings - install Location {installLocation}");

            try
            {
              LoadIniParser(installLocation);

                //use the pre installed server stub assemblies to run the porgram prior to self update
                var assemblyLocation = Path.Combine(Constants.PreInstalledFolderPath(installLocation), "SimsServiceHost.Domain.dll");

                RemoteAssemblyMethodCaller(assemblyLocation,
                    "SimsServiceHost.Domain.Data.SimsSettings",
                    "SetProxy",
                    new object[] { dataStore });
            }
            catch (Exception e)
            {
                Logger.Write($"Updating Proxy Settings Failed", e);
            }
        }

        /// <summary>
        /// Returns the configured data store, or Constants.DefaultDataStore when the config has no
        /// appSettings section. It returns an empty string when the exe is missing or any read
        /// fails, for example when the dataStoreLocation key is absent; the callers shown treat an
        /// empty result as "use the default".
        /// </summary>
        public static string ReadDataStoreConfigSetting(string installLocation)
        {
            try
            {

                if (string.IsNullOrEmpty(installLocation))
                {
                    installLocation = Constants.InstallLocation;
                }

                var simsServicePath = Path.Combine(installLocation, "SimsServiceHost.Service.exe");
                Logger.Write($"Read DataStore Config - Installation Location {installLocation}");

                if (File.Exists(simsServicePath) == false)
                {
                    Logger.Write($"Failed to Read Config from {simsServicePath} using default DataStore Location empty");
                    return string.Empty;
                }

                // OpenExeConfiguration takes the exe path and opens the .exe.config beside it, so
                // the service binary must exist even though only its config is read.
                var config = ConfigurationManager.OpenExeConfiguration(simsServicePath);
                ConfigurationSection appSettingSection = config.GetSection("appSettings");
                if (appSettingSection == null)
                    return Constants.DefaultDataStore;

                var dataStore = (appSettingSection as AppSettingsSection).Settings["dataStoreLocation"].Value;
                Logger.Write($"Read DataStore Config - DataStore Location {dataStore}");
                return dataStore;
            }
            catch (Exception e)
            {
                Logger.Write("Read DataStore Config - Failed ", e);
            }

            return string.Empty;
        }

        /// <summary>
        /// Writes the data store recorded by ProgramDataFolder.Before back into the service config.
        /// The first line of InstallDir.txt is skipped and the second is used, falling back to the
        /// default data store when the file or that line is missing.
        /// </summary>
        public static void SetDataStoreConfigSetting()
        {
            string dataStorePath = "";
            const string installDirFileName = "InstallDir.txt";
            var txtPath = Path.Combine(Path.GetTempPath(), installDirFileName);

            try
            {
                var simsServiceDirectory = ProgramDataFolder.SetInstallDir();

                if (File.Exists(txtPath))
                {
                    using (var streamReader = new StreamReader(txtPath))
                    {
                        streamReader.ReadLine();
                        dataStorePath = streamReader.ReadLine();
                    }
                }

                dataStorePath = string.IsNullOrEmpty(dataStorePath) ? Constants.DefaultDataStore : dataStorePath;
                var simsServicePath = Path.Combine(simsServiceDirectory, "SimsServiceHost.Service.exe");
                if (File.Exists(simsServicePath) == false)
                {
                    Logger.Write($"Set DataStore Failed - Could not find config in {simsServicePath}");
                    return;
                }

                var config = ConfigurationManager.OpenExeConfiguration(simsServicePath);
                config.AppSettings.Settings["dataStoreLocation"].Value = dataStorePath;
                // Save writes the change to the .exe.config file. A missing dataStoreLocation key
                // throws before this point and is only logged.
                config.Save();
            }
            catch (Exception e)
            {
                Logger.Write("Set DataStore Failed ", e);
            }
        }

        public void AddRegisteredSchool(string installLocation, string datastore)
        {
            try
            {
                installLocation = Constants.InstallLocation;

                var storedStore = ReadDataStoreConfigSetting(installLocation);
                datastore = string.IsNullOrEmpty(storedStore) ? Constants.DefaultDataStore : storedStore;

                Logger.Write($"Add Registered School - install Location {installLocation}");
                Logger.Write($"Add Registered School - datastore Location {datastore}");

                 if (string.IsNullOrEmpty(installLocation))
                 {
                    installLocation = Constants.InstallLocation;
                 }
                
                //use the pre installed server stub assemblies to run the porgram prior to self update
                var hostFolder = Constants.PreInstalledFolderPath(installLocation);
                Logger.Write($"Add Registered School -  HostFolder Location {hostFolder}");
               
                LoadIniParser(installLocation);

                var assemblyLocation = Path.Combine(hostFolder, "SimsServiceHost.Domain.dll");

                RemoteAssemblyMethodCaller(assemblyLocation,
                     "SimsServiceHost.Domain.Data.SimsSettings",
                     "AddRegisteredSchool",
                     new object[] { datastore });
            }
            catch (Exception e)
            {
                Logger.Write($"Adding Registered School Failed", e);
            }
        }

        /// <summary>
        /// Waits up to 15 seconds, checking every 500 ms, for INIFileParser.dll to appear, then
        /// loads it with LoadFrom. Throws if the file is still absent.
        /// </summary>
        public static void LoadIniParser(string installLocation = null)
        {
            if (string.IsNullOrEmpty(installLocation))
            {
                installLocation = Constants.InstallLocation;
            }

            Logger.Write($"Loading INIFileParser Location {installLocation}");
            var iniParserAssembly = Path.Combine(installLocation, "INIFileParser.dll");

            // The result of Wait is ignored and the file is checked again, so a timeout surfaces
            // as the exception below.
            Wait(()=> File.Exists(iniParserAssembly), 500, 15000);
            if (File.Exists(iniParserAssembly) == false)
            {
                throw new Exception($"Unable To Load IniParser at Location {iniParserAssembly}");
            }

            Assembly.LoadFrom(iniParserAssembly);
        }

        public static object RemoteAssemblyMethodCaller(string location, string type, string method, object[] parameters)
        {
            return RemoteAssemblyMethodCaller(location, type, null, method, parameters);
        }

        /// <summary>
        /// Loads the assembly from location and creates an instance of the type named by its full
        /// name, using either the parameterless constructor or one matching args. It then invokes
        /// the named method on that instance and returns the result; every failure propagates to
        /// the caller.
        /// </summary>
        public static object RemoteAssemblyMethodCaller(string location, string type, object[] args, string method, object[] parameters)
        {
            var assembly = Assembly.LoadFrom(location);
            var assemblyType = assembly.GetType(type);
            var instance = args == null ? Activator.CreateInstance(assemblyType) : Activator.CreateInstance(assemblyType, args);

            return assemblyType.InvokeMember(method,
                          BindingFlags.InvokeMethod,
                          null,
                          instance,
                          parameters);
        }

        /// <summary>
        /// Checks the condition once up front, then sleeps millisecondPolling between checks until
        /// timeoutInMilliseconds has elapsed; with 500 and 15000 that is about 30 further checks.
        /// Returns false on timeout.
        /// </summary>
        public static bool Wait(Func<bool> condition, int millisecondPolling = 500, int timeoutInMilliseconds = 5000)
        {
            if (condition.Invoke())
                return true;
            var stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();
            while (stopwatch.ElapsedMilliseconds < timeoutInMilliseconds)
            {
                System.Threading.Thread.Yield();
                System.Threading.Thread.Sleep(millisecondPolling);
                if (condition.Invoke())
                    return true;
            }
            return false;
        }
    }
}
