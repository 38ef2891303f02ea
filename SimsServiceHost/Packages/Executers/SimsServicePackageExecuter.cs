/*
 * Runs a package through a ServiceRunner and talks to it only by sending events. It also hosts the
 * package's web configuration site through a PackageConfigurationRunner when the package has one.
 * Load runs the SnkValidationWorker checks in an AppDomainRunner, starts the configuration site if
 * a SimsServiceConfiguration folder exists, then starts the service runner. Start sends a start
 * event carrying the licensed installations, proxy settings and, for configurable packages, the
 * saved configuration from the location that _webConfigParameter gives. Each lifecycle call goes
 * through ChangeOperation, which serializes the calls and restores the entry status on failure.
 * Receive relays configuration saves to a SignalR hub.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using SimsService.Events;
using SimsService.Messaging.Interfaces;
using SimsService.Package.Configuration.Events;
using SimsService.Package.Configuration.Host.Loader;
using SimsService.Package.Configuration.Models;
using SimsService.Package.Events;
using SimsService.Package.Proxy.Models;
using SimsService.Runner;
using SimsService.Shared.Implementation;
using SimsService.Shared.SDK;
using SimsServiceHost.AppDomainWorker;
using SimsServiceHost.AppDomainWorker.Workers;
using SimsServiceHost.Common;
using SimsServiceHost.Common.Configuration.Interfaces;
using SimsServiceHost.Common.Enums;
using SimsServiceHost.Common.Models;
using SimsServiceHost.Common.Proxy;
using SimsServiceHost.Common.Services.Model;
using SimsServiceHost.InternalServices;
using SimsServiceHost.Loader.Models;
using SimsServiceHost.Packages.Executers.Interfaces;

namespace SimsServiceHost.Packages.Executers
{
    class SimsServicePackageExecuter : IPackageExecuter, IListener<ConfigurationSavedEvent>
    {
        private readonly ILogger _logger;
        private readonly IProxyProvider _proxyProvider;
        private readonly ILicenseService _licenseService;
        private readonly InstalledPackage _installedPackage;
        private readonly IConfigurationSettings _configurationSettings;
        private readonly IAppSettingsMigration _appSettingsMigration;
        private readonly ISimsInstallationSettingsService _simsInstallationSettingsService;
        /// <summary>
        /// Created by Load and disposed by Unload; Start, Stop and SetProxySettings send their
        /// events through it.
        /// </summary>
        private ServiceRunner _serviceRunner;
        private SubServiceStatus _serviceStatus;
        /// <summary>
        /// _webConfigRunner and _webConfigParameter are set only when Load finds a
        /// SimsServiceConfiguration folder. The parameter's ConfigLocation is where Start reads
        /// saved configuration.
        /// </summary>
        private PackageConfigurationRunner _webConfigRunner;
        private PackageConfigurationParameter _webConfigParameter;

        public SimsServicePackageExecuter(InstalledPackage installedPackage, ILogger logger,
            IProxyProvider proxyProvider, ISimsInstallationSettingsService simsInstallationSettingsService,
            IConfigurationSettings configurationSettings, IAppSettingsMigration appSettingsMigration, ILicenseService licenseService)
        {
            _logger = logger;
            _proxyProvider = proxyProvider;
            _licenseService = licenseService;
            _installedPackage = installedPackage;
            _configurationSettings = configurationSettings;
            _appSettingsMigration = appSettingsMigration;
            _simsInstallationSettingsService = simsInstallationSettingsService;
            _serviceStatus = SubServiceStatus.Unloaded;
        }

        public InstalledPackage Package
        {
            get { return _installedPackage; }
        }

        public SubServiceStatus Status
        {
            get { return _serviceStatus; }
        }

        public Common.Version MinimumSimsVersion
        {
            get { return _installedPackage.MinimumSimsVersion; }
        }

        public Common.Version MaximumSimsVersion
        {
            get { return _installedPackage.MaximumSimsVersion; }
        }

        public SubServiceStatusWithErrors Load()
        {
            return ChangeOperation("loading", () =>
            {
                // Load has no status guard and sets Stopped before any check. If the Snk check,
                // the configuration runner or the service runner throws, ChangeOperation restores
                // the status read when Load was called.
                _serviceStatus = SubServiceStatus.Stopped;
                // The validation worker exists only for these checks and is disposed at the end of
                // the using block, before anything is started. The configuration folder is checked
                // only for packages marked configurable.
                using (var snkValidationWorker = new AppDomainRunner<SnkValidationWorker>(_installedPackage.InstallationFolder, AppDomain.CurrentDomain.BaseDirectory))
                {
                    if (!snkValidationWorker.Value.Validate(_installedPackage.InstallationFolder))
                    {
                        throw new Exception($"Subservice {_installedPackage.Manifest.FullyQualifiedName} failed Snk check.");
                    }

                    if (_installedPackage.IsConfigurable && !snkValidationWorker.Value.Validate(Path.Combine(_installedPackage.InstallationFolder, "SimsServiceConfiguration")))
                    {
                        throw new Exception($"Configuration package for {_installedPackage.Manifest.FullyQualifiedName} failed Snk check.");
                    }
                }

                var configApplicationBase = Path.Combine(_installedPackage.InstallationFolder, "SimsServiceConfiguration");
                // The site is hosted whenever the folder exists, even for packages not marked
                // configurable. Its Uri joins the host's web configuration port with the package
                // name under /Configuration/.
                if (Directory.Exists(configApplicationBase))
                {
                    var uri = $"http://localhost:{_configurationSettings.WebConfigurationInterfacePort}/Configuration/{Package.Manifest.FullyQualifiedName}/";
                    _logger.Information($"Hosting Configuration. ApplicationBase: {configApplicationBase}, Uri: {uri}");
                    _webConfigParameter = new PackageConfigurationParameter
                    {
                        Uri = uri,
                        PackageLocation = configApplicationBase,
                        PackageName = Package.Manifest.FullyQualifiedName,
                        DataStoreLocation = _configurationSettings.DataStoreLocation,
                        LogPath = Path.Combine(_configurationSettings.DataStoreLocation, "Logs"),
                        ConfigurationFileName = Package.Manifest.ConfigurationFileName
                    };
                    _webConfigRunner = new PackageConfigurationRunner(_webConfigParameter);
                    // Registering this executer routes the site's ConfigurationSavedEvent messages
                    // to Receive.
                    _webConfigRunner.AddListener(this);
                    _webConfigRunner.Start();
                }

                // After starting, the runner waits for a LoaderStarted message, passing 50000 to
                // WaitForMessage as the limit and doing nothing on receipt. Load therefore does
                // not return before that wait is over.
                var serviceParameter = new ServiceParameter
                                       {
                                           ApplicationBase = _installedPackage.InstallationFolder,
                                           ApplicationName = _installedPackage.Manifest.FullyQualifiedName,
                                           PostStartAction = (ServiceRunner runner) => { runner.WaitForMessage<LoaderStarted>(() => { }, 50000); }
                                       };

                try
                {
                    _serviceRunner = new ServiceRunner(serviceParameter);
                    _serviceRunner.Start();
                }
                catch
                {
                    _webConfigRunner?.Dispose(); // the status goes back to Unloaded, which Unload does not dispose
                    throw;
                }

                return _serviceStatus;
            }, _serviceStatus);
        }

        public SubServiceStatusWithErrors Start()
        {
            return ChangeOperation("starting",
                () =>
                {
                    // Only Stopped can start; any other status is returned unchanged with no
                    // errors.
                    if (_serviceStatus != SubServiceStatus.Stopped)
                    {
                        _logger.Debug($"Subservice {Package.Manifest.FullyQualifiedName} cannot be started as it is not currently stopped.");
                    }
                    else
                    {

                        _serviceStatus = SubServiceStatus.Starting;
                        _logger.Debug($"Starting {Package.Manifest.FullyQualifiedName}");

                        var sims = _simsInstallationSettingsService.GetSimsInstallations();
                        var subService = new SubService
                        {
                            FullyQualifiedName = _installedPackage.Manifest.FullyQualifiedName,
                            MaximumSimsVersion = _installedPackage.MaximumSimsVersion,
                            MinimumSimsVersion = _installedPackage.MinimumSimsVersion
                        };
                        // If no installation is licensed for this package and version range, the
                        // status returns to Stopped, nothing is sent, and no error is reported.
                        var licensedSims = _licenseService.GetLicensedInstallations(subService, sims);

                        if (licensedSims.Any())
                        {
                            // The host's proxy settings are copied field by field into the
                            // package's own ProxySettings model, which is what travels in the
                            // event.
                            var proxySettings = _proxyProvider.Get();
                            var proxyPackageSettings = new SimsService.Package.Proxy.Models.ProxySettings()
                            {
                                ProxyPassword = proxySettings.ProxyPassword,
                                ProxyPort = proxySettings.ProxyPort,
                                ProxyServerName = proxySettings.ProxyServerName,
                                ProxyUsername = proxySettings.ProxyUsername,
                                UseDefaultCredentials = proxySettings.UseDefaultCredentials,
                                UseProxySettings = proxySettings.UseProxySettings
                            };

                            // Configurable packages get this event, which also carries their saved
                            // configuration. Other packages get a PackageStartEvent with the same
                            // folders, installations and proxy settings. Installations are sent as
                            // one JSON string.
                            var configEvent = new ConfigurationPackageStartEvent
                            {
                                LocalDataFolder = _installedPackage.InstallationFolder,
                                LogFolder = Path.Combine(_configurationSettings.DataStoreLocation, "Logs"),
                                SimsInstallations = JsonConvert.SerializeObject(licensedSims),
                                ProxySettings = proxyPackageSettings
                            };

                            if (_installedPackage.IsConfigurable)
                            {
                                // A single-configuration manifest gets one SingleConfigModel;
                                // otherwise a SchoolsConfigModel is read or migrated.
                                if (_installedPackage.Manifest.IsSingleConfiguration)
                                {
                                    configEvent.SingleConfig = GetSingleConfiguration();
                                }
                                else
                                {
                                    configEvent.Configuration = GetConfiguration(licensedSims);
                                }

                                _serviceRunner.SendRemotely(configEvent);
                            }
                            else
                            {
                                var startEvent = new PackageStartEvent
                                {
                                    LocalDataFolder = _installedPackage.InstallationFolder,
                                    LogFolder = Path.Combine(_configurationSettings.DataStoreLocation, "Logs"),
                                    SimsInstallations = JsonConvert.SerializeObject(licensedSims),
                                    ProxySettings = proxyPackageSettings
                                };
                                _serviceRunner.SendRemotely(startEvent);
                            }
                        
                            // Started is set right after sending. If sending throws,
                            // ChangeOperation restores Stopped.
                            _serviceStatus = SubServiceStatus.Started;
                        }
                        else
                        {
                            _serviceStatus = SubServiceStatus.Stopped;
                        }
                    }
                    return _serviceStatus;
                }, _serviceStatus);
        }

        public SubServiceStatusWithErrors Stop()
        {
            Func<SubServiceStatus> operation = () =>
            {
                if (_serviceStatus != SubServiceStatus.Started)
                {
                    _logger.Debug($"Subservice {Package.Manifest.FullyQualifiedName} cannot be stopped as it is not currently started");
                    return _serviceStatus;
                }
                _serviceStatus = SubServiceStatus.Stopping;
                // The runner is not disposed here, since Unload does that, so a stopped package
                // can be started again over the same runner.
                _serviceRunner.SendRemotely(new PackageStopEvent());
                _serviceStatus = SubServiceStatus.Stopped;
                return _serviceStatus;
            };
          
            return ChangeOperation("stopping", operation, _serviceStatus);
        }

        public SubServiceStatusWithErrors Unload()
        {
            Func<SubServiceStatus> operation = () =>
            {
                if (_serviceStatus != SubServiceStatus.Stopped)
                {
                    _logger.Debug($"Subservice {Package.Manifest.FullyQualifiedName} cannot be unloaded as it is not currently stopped or loaded");
                }
                else
                {
                    _serviceStatus = SubServiceStatus.Unloading;
                    // The configuration runner is disposed before the service runner. The null
                    // check covers packages without a configuration folder, where _webConfigRunner
                    // was never set.
                    if (_webConfigRunner != null)
                    {
                        _webConfigRunner.Dispose();
                    }
                    if (_serviceRunner != null)
                    {
                        _serviceRunner.Dispose();
                    } 
                    _serviceStatus = SubServiceStatus.Unloaded;
                }
                return _serviceStatus;
            };
            return ChangeOperation("unloading", operation, _serviceStatus);
        }

        /// <summary>
        /// Pushes changed proxy settings to a running package as a SetProxySettingsEvent, copying
        /// the fields the same way Start does. It runs outside ChangeOperation, so it takes no
        /// lock, and a failure is thrown to the caller instead of being returned as a
        /// ValidationError.
        /// </summary>
        public void SetProxySettings(SimsService.Shared.Implementation.ProxySettings proxySettings)
        {
            if (_serviceStatus != SubServiceStatus.Started)
            {
                return; // a package that is not started gets its proxy settings with its start event
            }

            var packageProxSetting = new SimsService.Package.Proxy.Models.ProxySettings()
            {
                ProxyPassword = proxySettings.ProxyPassword,
                ProxyPort = proxySettings.ProxyPort,
                ProxyServerName = proxySettings.ProxyServerName,
                ProxyUsername = proxySettings.ProxyUsername,
                UseDefaultCredentials = proxySettings.UseDefaultCredentials,
                UseProxySettings = proxySettings.UseProxySettings
            };

            _serviceRunner.SendRemotely(new SetProxySettingsEvent() { ProxySettings = packageProxSetting });
        }

        /// <summary>
        /// Serializes lifecycle operations on this executer with a lock on the instance. A
        /// completed operation returns its status with an empty error set. A throwing one is logged
        /// with the operation name, _serviceStatus is put back to beforeStatus, and that status
        /// returns with a single ValidationError. beforeStatus is read by the caller before the
        /// lock is taken.
        /// </summary>
        private SubServiceStatusWithErrors ChangeOperation(string operationName, Func<SubServiceStatus> operation,
            SubServiceStatus beforeStatus)
        {
            try
            {
                lock (this)
                {
                    var result = operation.Invoke();
                    return new SubServiceStatusWithErrors
                    {
                        SubServiceStatus = result,
                        ErrorResults = new ValidationResult(Enumerable.Empty<ValidationError>())
                    };
                }
            }
            catch (Exception e)
            {
                var errorMessage = $"Error {operationName} service {Package.Manifest.FullyQualifiedName}.";
                _logger.Error(errorMessage, e);
                var errors = new List<ValidationError> { new ValidationError(errorMessage) };
                _serviceStatus = beforeStatus;
                return new SubServiceStatusWithErrors
                {
                    SubServiceStatus = beforeStatus,
                    ErrorResults = new ValidationResult(errors)
                };
            }
        }

        /// <summary>
        /// Reads from _webConfigParameter, so it needs the configuration folder to have existed at
        /// Load. A missing file gives an empty model rather than an error. Malformed JSON makes the
        /// deserializer throw, which fails Start through ChangeOperation.
        /// </summary>
        private SingleConfigModel GetSingleConfiguration()
        {
            var configPath = _webConfigParameter.ConfigLocation;
            if (!File.Exists(configPath))
            {
                return new SingleConfigModel();
            }

            return JsonConvert.DeserializeObject<SingleConfigModel>(File.ReadAllText(configPath));
        }

        private SchoolsConfigModel GetConfiguration(IEnumerable<SimsInstallation> simsInstallations)
        {
            var schoolsConfig = new SchoolsConfigModel();
            var configPath = _webConfigParameter.ConfigLocation;
            _logger.Information("Config path is " + configPath + ". File exists status - " + File.Exists(configPath));
            // When no file exists yet, the migration gets the empty model and the path. The file
            // is then checked again, and its contents are used if migration wrote one.
            if (!File.Exists(configPath))
            {
                _appSettingsMigration.MigrateSettings(Package.Manifest, schoolsConfig, configPath);
            }

            if (File.Exists(configPath))
            {
                _logger.Information("This is inside if file exists.");
                return JsonConvert.DeserializeObject<SchoolsConfigModel>(File.ReadAllText(configPath));
            }

            // Reached only when no file exists even after migration. The model given to migration
            // is returned as it now stands.
            return schoolsConfig;
        }

        /// <summary>
        /// Handles the ConfigurationSavedEvent this executer subscribes to on the configuration
        /// runner in Load. Each event opens a new SignalR connection to the host's message hub. The
        /// method blocks until the connection starts and the hub's saved method has run with the
        /// package name, then disposes the connection. Failures surface from Wait as an
        /// AggregateException.
        /// </summary>
        public void Receive(ConfigurationSavedEvent configurationEvent)
        {
            using (var hubConnection = new HubConnection($"http://localhost:{_configurationSettings.WebConfigurationInterfacePort}/{_configurationSettings.MessageHubName}"))
            {
                var hub = hubConnection.CreateHubProxy("ConfigurationHub");
                hubConnection.Start().Wait();
               
                hub.Invoke("saved", configurationEvent.FullyQualifiedName).Wait();
            }
        }
    }
}
