/*
 * Boots the service host: it announces startup, waits briefly for a configuration message that may
 * override the data store folder, builds the Unity container, and then loads and starts the
 * sub-services through the resolved IHost. The chosen folder is also written into the management
 * site's Web.config, so the web application uses the same store. Load returns the instance itself,
 * so disposing that result stops the sub-services.
 */
using System;
using System.IO;
using Unity;
using Newtonsoft.Json;
using SimsServiceHost.CassiniWebAdapter;
using SimsServiceHost.Common;
using SimsServiceHost.Domain.Data;
using SimsService.Events;
using SimsService.Loaders;
using SimsService.Messaging;
using SimsService.Shared.SDK;
using SimsService.Utils;

namespace SimsServiceHost
{
    public class HostFactory : IApplicationLoader
    {
        private IHost _host;
        private ILogger _logger;

        public IDisposable Load()
        {
            EventAggregator.SendMessage(new ServiceStarted { ActivatorTypeName = "HostFactory" });
            // Only a message whose Category is "Configuration" counts; if none arrives within the
            // 5 * 1000 limit, the result is null and the default folder below is kept.
            var serviceMessage = EventAggregator.Messaging.WaitForMessage<ServiceMessage>(a => a.Category == "Configuration", () => { }, 5 * 1000);
            string dataStoreLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SIMS\\SIMS Services Manager");
            if (serviceMessage != null)
            {
                // The message is parsed as untyped JSON, and with Newtonsoft's dynamic objects a
                // missing DataStoreLocation property reads as null, so the default path survives;
                // a message of {"DataStoreLocation":"D:\\Store"} replaces it with D:\\Store.
                dynamic serviceConfigurationInfo = JsonConvert.DeserializeObject(serviceMessage.Message);
                if (serviceConfigurationInfo.DataStoreLocation != null)
                {
                    dataStoreLocation = serviceConfigurationInfo.DataStoreLocation.ToString();
                }
            }
            var container = new UnityContainer();
            // All three bootstrappers register before anything is resolved. The logger is resolved
            // before SetWebApplicationConfiguration because that method's catch block writes to
            // _logger.
            Common.Bootstrapper.RegisterDependencies(container, dataStoreLocation);
            CassiniWebAdapter.Bootstrapper.RegisterDependencies(container);
            Bootstrapper.RegisterDependencies(container);
            _logger = container.Resolve<ILogger>();
            _logger.Information(string.Format("Data Store Location: {0}", dataStoreLocation));
            SetWebApplicationConfiguration(dataStoreLocation);

            var settings = new SimsSettings { DataStoreLocation = dataStoreLocation };
            settings.PopulateSchoolName();

            _host = container.Resolve<IHost>();

            _logger.Information("Loading sub-services");
            _host.Load();

            _logger.Information("Starting sub-services");
            _host.Start();

            return this;
        }

        public void Dispose()
        {
            if (_logger != null)
            {
                _logger.Information("Stopped sub-services");
            }

            // The lambda calls _host.Stop() on each check, so Stop is repeated until it reports
            // HostMode.NotRunning or Wait.Until gives up with false, which is only logged.
            if (!Wait.Until(() => _host.Stop() == HostMode.NotRunning, 30 * 1000, 5 * 1000))
            {
                if (_logger != null)
                {
                    _logger.Information("Failed To stop sub-services");
                }
            }
        }

        /// <summary>
        /// Opens ManagementSite\\Web.config beside this assembly, adds or updates the
        /// dataStoreLocation app setting, and points ASP.NET compilation temp files into the data
        /// store; any failure is logged as a warning and startup carries on.
        /// </summary>
        private void SetWebApplicationConfiguration(string dataStoreLocation)
        {
            try
            {
                var currentDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetAssembly(GetType()).Location);
                var fileMap = new System.Configuration.ExeConfigurationFileMap
                {
                    ExeConfigFilename = Path.Combine(currentDirectory, "ManagementSite\\Web.config")
                   
                };

                var config = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(fileMap, System.Configuration.ConfigurationUserLevel.None);
                if (config.AppSettings.Settings["dataStoreLocation"] == null)
                {
                    config.AppSettings.Settings.Add(new System.Configuration.KeyValueConfigurationElement("dataStoreLocation", dataStoreLocation));
                }
                else
                {
                    config.AppSettings.Settings["dataStoreLocation"].Value = dataStoreLocation;
                }

                var section = config.GetSection("system.web/compilation") as System.Web.Configuration.CompilationSection;
                if (section != null)
                {
                    section.TempDirectory = Path.Combine(dataStoreLocation, "Temporary ASP.NET Files");
                }

                config.Save();
            }
            catch (Exception exception)
            {
                _logger.Warning(exception.ToString());
            }
        }
    }
}
