using System;
using System.Collections.Generic;
using SimsService.Messaging.Interfaces;
using SimsService.Package.Configuration.Events;
using SimsService.Package.Configuration.Models;
using SimsService.Package.Models;
using Newtonsoft.Json;

namespace SimsService.Package.Configuration
{
    /// <summary>
    /// Base class for Configuration Service packages
    /// </summary>
    /// <typeparam name="TConfig">Package configuration type for a specific package</typeparam>
    public abstract class ConfigurationService<TConfig> : Service, IListener<ConfigurationPackageStartEvent> where TConfig : ConfigModel 
    {
        /// <summary>
        /// Start method that requires the implementing ConfigurationService to provide all necessary information
        /// </summary>
        /// <param name="localDataFolder">Local folder where the package can create files if needed</param>
        /// <param name="simsInstallations">Sims installations available</param>
        /// <param name="configModel">The package configuration loaded from disk</param>
        public abstract void Start(string localDataFolder, IEnumerable<SimsInstallation> simsInstallations,
            SchoolsConfigModel<TConfig> configModel);

        /// <summary>
        /// Start that is not being used. Using version with configuration instead
        /// </summary>
        /// <param name="localDataFolder">Local folder where the package can create files if needed</param>
        /// <param name="simsInstallations">Sims installations available</param>
        public override void Start(string localDataFolder, IEnumerable<SimsInstallation> simsInstallations)
        {
            
        }

        /// <summary>
        /// Receive the start event from the runner.
        /// Package class will start the provider if a ConfigurationSchools event it is not null.
        /// </summary>
        /// <param name="message">Event with configuration, local data folder and sims installations</param>
        public void Receive(ConfigurationPackageStartEvent message)
        {
            // Robustness in mind, we wrap the init in try catch
            // to catch any unhandled exceptions 
            try
            {
                // Initialise runs before the configuration check, so the package is initialised
                // even when no configuration arrives.
                Initialise(message);

                // Without a configuration, the configuration-aware Start overload is never called.
                if (message.Configuration != null)
                {
                    var configModel = new SchoolsConfigModel<TConfig>();
                    foreach (var schoolConfig in message.Configuration.Schools)
                    {
                        // Each school's raw config is turned back into text and read as TConfig. A
                        // JSON null config gives a null Config entry, which is still added.
                        var config = JsonConvert.DeserializeObject(schoolConfig.Config.ToString(), typeof(TConfig)) as TConfig;

                        configModel.SchoolConfigs.Add(new SchoolConfigModel<TConfig>
                        {
                            Config = config,
                            Uid = schoolConfig.Uid
                        });
                    }

                    // Installations arrive as a JSON string and are only deserialised after every
                    // school config has been built.
                    Start(message.LocalDataFolder,
                        JsonConvert.DeserializeObject<IEnumerable<SimsInstallation>>(message.SimsInstallations),
                        configModel);
                }
            }
            catch (Exception exception)
            {
                // Any failure above, including a null Schools list or bad JSON, ends here and
                // Start is skipped. Only the message is logged, and nothing is logged when no
                // logger is set.
                if (Log4NetLogger != null)
                {
                    Log4NetLogger.Error(exception.Message);
                }
            }
        }
    }
}
