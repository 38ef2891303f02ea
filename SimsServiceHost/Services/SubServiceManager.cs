/*
 * Exposes host, package, proxy, log, licence and settings operations, each passed on to one or
 * more injected collaborators. Most public methods run their body through LogErrors, which logs
 * the exception with a method-specific message and rethrows it, so callers still see the failure.
 * Start, Stop, reset and restart drive the injected IHost by fully qualified package name. A
 * restart runs Stop, Unload, Load and Start in that order and records failures as ValidationErrors
 * instead of throwing. Install splits a comma-separated list and hands the installs to a
 * long-running task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CuttingEdge.Conditions;
using SimsService.Events;
using SimsService.Messaging;
using SimsService.Shared.Implementation;
using SimsService.Shared.SDK;
using SimsServiceHost.Common.Configuration.Interfaces;
using SimsServiceHost.Common.DatabaseUpdate;
using SimsServiceHost.Common.Enums;
using SimsServiceHost.Common.Models;
using SimsServiceHost.Common.Proxy;
using SimsServiceHost.Common.Services;
using SimsServiceHost.Common.Services.Model;
using SimsServiceHost.Common.Utilities;
using SimsServiceHost.Enums;
using SimsServiceHost.InternalServices;
using SimsServiceHost.Packages.Discovery.Interfaces;
using SimsServiceHost.Packages.Managment.Interfaces;

namespace SimsServiceHost.Services
{
    internal class SubServiceManager : ISubServiceManager
    {
        private readonly IConfigurationSettings _configurationSettings;
        private readonly IHost _host;
        private readonly IPackageManager _packageManager;
        private readonly IPackageAutoInstallAndUpdateProvider _packageAutoInstallAndUpdateProvider;
        private readonly ITaskFactory _taskFactory;
        private readonly ILicenseInformationProvider _licenseInformationProvider;
        private readonly ISimsInstallationSettingsService _simsInstallationSettingsService;
        private readonly ILogger _logger;
        private readonly IAutoInstallFeedbackTracker _autoInstallFeedbackTracker;

        private readonly IAutoInstallAndUpdaterManager _autoInstallAndUpdaterManager;
        private readonly IProxyProvider _proxyProvider;
        private readonly ISettingsFileValidator _settingsFileValidator;
        private readonly ILogInformationProvider _logInformationProvider;

        private readonly IPackageDiscovery _packageDiscovery;

        private readonly IDatabaseUpdateProvider _databaseUpdateProvider;

        /// <summary>
        /// Read from configuration once in the constructor, so PackageServerBaseAddress keeps
        /// returning that first value for the life of this object.
        /// </summary>
        private readonly string _packageServerBaseAddress;

        /// <summary>
        /// These strings are the log messages passed to LogErrors. The ones with {0} or {1}
        /// placeholders are filled with string.Format before the wrapped body runs.
        /// </summary>
        public const string GetLogsForMenuValidation = "There was an error getting the list of logs present in the logs directory.";
        public const string GetLogInformationValidation = "There was an error getting the information from log file with fully qualified name:{0} and date:{1}";

        public const string PackageCheckValidation = "There was an error performing a package check.";
        public const string GetAssemblyVersionValidation = "There was an error getting the assembly version.";
        public const string PackageJsonCheckValidation = "There was an error performing the check on the packages.json.";
        public const string DoesXmlMatchSchemaCheckValidation = "There was an error performing while checking the settings.xml against its schema.";

        public const string NumberOfAutoUpdatesValidation = "There was an error while getting the number of auto updates performed.";
        public const string NumberOfAutoUpdateErrorsValidation = "There was an error while getting the number of errors associated with auto updates performed.";
        public const string GetPackageCompatibilityOfSchoolSimsVersionValidation = "There was an error while getting the compatibility of the package with the School's SIMS version.";
        public const string ApplyAllChangesValidation = "There was an error while applying all changes to the services.";
        public const string InstallValidation = "There was an error while installing the packages requested for installation.";
        public const string ResetValidation = "There was an error while performing a reset.";
        public const string PackageServerAddressValidation = "There was an error while getting the package server address.";
        public const string SavePackageAutoInstallAndUpdateSettingsValidation = "There was an error while attempting to save the package auto install and update settings.";
        public const string GetPackageAutoInstallAndUpdateSettingsValidation = "There was an error getting the package auto install and update settings.";
        public const string SaveProxySettingsValidation = "There was an error while attempting to save the proxy settings.";
        public const string GetProxySettingsValidation = "There was an error getting the proxy settings.";
        public const string StartValidation = "There was an error while starting package {0}.";
        public const string StopValidation = "There was an error while stopping package {0}.";
        public const string CheckForPackagesValidation = "There was an error while checking for packages.";
        public const string GetServicesValidation = "There was an error while getting currently installed services.";
        public const string UpdateDefaultWebProxyError = "There was an error setting the default web proxy.";

        public const string GetDatabaseUpdateSettingsValidation = "There was an error getting the database update settings.";
        public const string SaveDatabaseUpdateSettingsValidation = "There was an error while attempting to save the database update settings.";

        /// <summary>
        /// Only the first five dependencies are checked for null; the rest are stored as given.
        /// </summary>
        public SubServiceManager(
            IConfigurationSettings configurationSettings,
            IHost host,
            IPackageManager packageManager,
            IPackageAutoInstallAndUpdateProvider packageAutoInstallAndUpdateProvider,
            ITaskFactory taskFactory,
            ILicenseInformationProvider licenseInformationProvider,
            ISimsInstallationSettingsService simsInstallationSettingsService,
            ILogger logger,
            IAutoInstallFeedbackTracker autoInstallFeedbackTracker,
            IAutoInstallAndUpdaterManager autoInstallAndUpdaterManager,
            IProxyProvider proxyProvider,
            ISettingsFileValidator settingsFileValidator,
            ILogInformationProvider logInformationProvider,
            IPackageDiscovery packageDiscovery, 
            IDatabaseUpdateProvider databaseUpdateProvider)
        {
            Condition.Requires(configurationSettings, "configurationSettings").IsNotNull();
            Condition.Requires(host, "host").IsNotNull();
            Condition.Requires(packageManager, "packageManager").IsNotNull();
            Condition.Requires(packageAutoInstallAndUpdateProvider, "settingsManager").IsNotNull();
            Condition.Requires(taskFactory, "taskFactory").IsNotNull();

            _configurationSettings = configurationSettings;
            _host = host;
            _packageManager = packageManager;
            _packageDiscovery = packageDiscovery;
            _packageAutoInstallAndUpdateProvider = packageAutoInstallAndUpdateProvider;
            _taskFactory = taskFactory;
            _licenseInformationProvider = licenseInformationProvider;
            _simsInstallationSettingsService = simsInstallationSettingsService;
            _logger = logger;
            _autoInstallFeedbackTracker = autoInstallFeedbackTracker;
            _autoInstallAndUpdaterManager = autoInstallAndUpdaterManager;
            _proxyProvider = proxyProvider;
            _settingsFileValidator = settingsFileValidator;
            _logInformationProvider = logInformationProvider;
            _databaseUpdateProvider = databaseUpdateProvider;

            // The configurationSettings indexer is read by key here. The message hub name and the
            // web interface port are instead read through properties each time they are requested.
            _packageServerBaseAddress = configurationSettings["packageServer"];
        }

        public IEnumerable<SubService> GetServices()
        {
            return LogErrors(() =>
                                 {
                                     return _host.GetServices();
                                 }, GetServicesValidation);
        }

        public IEnumerable<AvailablePackagesWithSchoolSimsVersionCheck> CheckForPackages()
        {
            return LogErrors(() =>
            {
                return _packageDiscovery.GetPackagesLicensedToAnySchool();
            }, CheckForPackagesValidation);
        }

        /// <summary>
        /// Returns the host's result for the named package, with its errors copied into a new List
        /// and wrapped in a fresh ValidationResult. If the host returns null ErrorResults, the copy
        /// throws, and LogErrors logs and rethrows the exception.
        /// </summary>
        public SubserviceWithErrors Start(string fqn)
        {
            return LogErrors(() =>
                                 {
                                    // The check sits inside the wrapper, so a null or whitespace
                                    // name is logged with the formatted StartValidation message
                                    // before the exception propagates.
                                    Condition.Requires(fqn).IsNotNullOrWhiteSpace();

                                    var subServiceWithErrors = _host.Start(fqn);
                                    var errors = new List<ValidationError>();
                                    errors.AddRange(subServiceWithErrors.ErrorResults.Errors);
                                    subServiceWithErrors.ErrorResults = new ValidationResult(errors);

                                    return subServiceWithErrors;
                                 }, string.Format(StartValidation, fqn));
        }

        /// <summary>
        /// Mirrors Start: it calls the host's Stop and rebuilds ErrorResults from a copied error
        /// list in the same way.
        /// </summary>
        public SubserviceWithErrors Stop(string fqn)
        {
            return LogErrors(() =>
                                 {
                                     Condition.Requires(fqn).IsNotNullOrWhiteSpace();

                                     var subServiceWithErrors = _host.Stop(fqn);
                                     var errors = new List<ValidationError>();
                                     errors.AddRange(subServiceWithErrors.ErrorResults.Errors);
                                     subServiceWithErrors.ErrorResults = new ValidationResult(errors);

                                     return subServiceWithErrors;
                                 }, string.Format(StopValidation, fqn));
        }

        /// <summary>
        /// Reads the stored proxy settings from the proxy provider; the host is not consulted.
        /// </summary>
        public ProxySettings ProxySettings()
        {
            return LogErrors(() =>
            {
                return _proxyProvider.Get();
            }, GetProxySettingsValidation);
        }

        /// <summary>
        /// The host is given the new settings before they are persisted. If Save throws, the host
        /// is already using settings that were not saved.
        /// </summary>
        public ValidationResult SaveProxySettings(ProxySettings proxySettings)
        {
            return LogErrors(() =>
            {
                _host.SetProxySettings(proxySettings);
                return _proxyProvider.Save(proxySettings);
            }, SaveProxySettingsValidation);
        }

        public PackageAutoInstallAndUpdateSettings PackageAutoInstallAndUpdateSettings()
        {
            return LogErrors(() =>
            {
                return _packageAutoInstallAndUpdateProvider.Get();
            }, GetPackageAutoInstallAndUpdateSettingsValidation);
        }

        /// <summary>
        /// Saves first, then stops the auto install and update manager and starts it again with the
        /// host. The restart runs whatever the returned ValidationResult contains, and that result
        /// is passed back unchanged.
        /// </summary>
        public ValidationResult SavePackageAutoInstallAndUpdateSettings(PackageAutoInstallAndUpdateSettings packageAutoInstallAndUpdateSettings)
        {
            return LogErrors(() =>
            {
                var result = _packageAutoInstallAndUpdateProvider.Save(packageAutoInstallAndUpdateSettings);
                _autoInstallAndUpdaterManager.Stop();
                _autoInstallAndUpdaterManager.Start(_host);
                return result;
            }, SavePackageAutoInstallAndUpdateSettingsValidation);
        }

        public string PackageServerBaseAddress()
        {
            return LogErrors(() =>
                                 {
                                     return _packageServerBaseAddress;
                                 }, PackageServerAddressValidation);
        }

        /// <summary>
        /// Uninstalls every installed service, then asks package discovery whether each package is
        /// still installed; each one still found adds a "Could not reset" error. If Uninstall
        /// throws, the loop ends there, the remaining packages are left alone, and the exception
        /// goes through LogErrors.
        /// </summary>
        public ValidationResult Reset()
        {
            return LogErrors(() =>
                                 {
                                     var errors = new List<ValidationError>();
                                     // The service list is materialised before the loop, so
                                     // uninstalling does not change the sequence being iterated.
                                     var packages = _host.GetServices().ToList();
                                     foreach (var fullyQualifiedName in packages.Select(service => service.FullyQualifiedName))
                                     {
                                         _host.Uninstall(fullyQualifiedName);
                                         if (_packageDiscovery.GetInstalledPackage(fullyQualifiedName) != null)
                                         {
                                             errors.Add(new ValidationError(string.Format("Could not reset {0}", fullyQualifiedName)));
                                         }
                                     }

                                     return new ValidationResult(errors);
                                 }, ResetValidation);
        }

        /// <summary>
        /// Takes comma-separated version-qualified names. The caller only sees failures of the
        /// null/whitespace check or of task creation. Install failures are logged and rethrown
        /// inside the task delegate instead.
        /// </summary>
        public void Install(string fqns)
        {
            LogErrors(() =>
                    {
                        Condition.Requires(fqns).IsNotNullOrWhiteSpace();

                        // The split does no trimming, so "a, b" yields "a" and " b", and "a,,b"
                        // passes an empty name to the host.
                        var versionQualifiedNames = fqns.Split(',');
                        _taskFactory.CreateLongRunning(() =>
                                                          {
                                                              try
                                                              {
                                                                  foreach (var versionQualifiedName in versionQualifiedNames)
                                                                  {
                                                                      _host.Install(versionQualifiedName, false);
                                                                  }

                                                                  // Sent only when every install in the list returns
                                                                  // without throwing. The first failure skips the
                                                                  // remaining names and this message.
                                                                  EventAggregator.SendMessage(new ServiceRestart());
                                                              }
                                                              catch (Exception exception)
                                                              {
                                                                  _logger.Error(InstallValidation, exception);
                                                                  throw;
                                                              }
                                                          });
                    }, InstallValidation);
        }

        /// <summary>
        /// Restarts each service through the private helper, which skips unlicensed ones. The
        /// restart-services flag is cleared only when no error was recorded; one failed restart
        /// leaves the flag as it was.
        /// </summary>
        public ValidationResult ApplyAllChanges()
        {
            return LogErrors(() =>
            {
                var errors = new List<ValidationError>();
                foreach (var service in _host.GetServices())
                {
                    RestartService(service, errors);
                }
                if (!errors.Any())
                {
                    _simsInstallationSettingsService.SetRestartServicesFlag(false);
                }
                return new ValidationResult(errors);
            }, ApplyAllChangesValidation);
        }

        public ValidationResult RestartService(string fullyQualifiedName)
        {
            return LogErrors(() =>
            {
                var validationErrors = new List<ValidationError>();

                // Convert.ToBoolean on the configuration string treats null as false and accepts
                // "true" or "false" in any case. Any other text throws FormatException, which
                // LogErrors logs and rethrows. When auto restart is off, an empty result is
                // returned without touching the host.
                if (!Convert.ToBoolean(_configurationSettings["autoRestartOnConfigChange"]))
                {
                    return new ValidationResult(validationErrors);
                }

                var subServices = _host.GetServices();
                // When no service has this name, modifiedService is null and the next line throws.
                // That exception is logged with the "Unable To Restart Service" message and
                // rethrown.
                var modifiedService = subServices.FirstOrDefault(service => service.FullyQualifiedName == fullyQualifiedName);

                // A service without a configuration file is restarted alone. Otherwise, every
                // service with the same ConfigurationFileName is restarted: if A and B share one,
                // a call for A restarts both, in the order the host lists them, A included.
                if (string.IsNullOrEmpty(modifiedService.ConfigurationFileName))
                {
                    RestartService(modifiedService, validationErrors);
                }
                else
                {
                    foreach (var service in subServices.Where(service => service.ConfigurationFileName == modifiedService.ConfigurationFileName))
                        {
                            RestartService(service, validationErrors);
                        }
                }

                return new ValidationResult(validationErrors);
            }, String.Format("Unable To Restart Service {0}", fullyQualifiedName));
        }

        public DatabaseUpdateSettings GetDatabaseUpdateSettings()
        {
            return LogErrors(() =>
            {
                return _databaseUpdateProvider.Get();
            }, GetDatabaseUpdateSettingsValidation);
        }

        /// <summary>
        /// Only persists the settings. Unlike the auto install settings, nothing is restarted
        /// afterwards.
        /// </summary>
        public ValidationResult SaveDatabaseUpdateSettings(DatabaseUpdateSettings databaseUpdateSettings)
        {
            return LogErrors(() =>
            {
                return _databaseUpdateProvider.Save(databaseUpdateSettings);
            }, SaveDatabaseUpdateSettingsValidation);
        }
        
        /// <summary>
        /// Records failures instead of throwing, so callers that loop over services keep going
        /// after one fails. The first failing step ends that service's sequence: a throw from Load
        /// leaves the service stopped and unloaded. Services whose school is not licensed for the
        /// package are skipped without an error.
        /// </summary>
        private void RestartService(SubService subService, ICollection<ValidationError> validationErrors)
        {
            if (subService.Status == SubServiceStatus.NotReadySchoolNotLicensedForPackage)
            {
                return;
            }

            try
            {
                _host.Stop(subService.FullyQualifiedName);
                _host.Unload(subService.FullyQualifiedName);
                _host.Load(subService.FullyQualifiedName);
                _host.Start(subService.FullyQualifiedName);
            }
            catch (Exception exception)
            {
                validationErrors.Add(new ValidationError(String.Format("Failed to restart service {0} - exception {1}", subService.FullyQualifiedName, exception.Message)));
            }
        }

        /// <summary>
        /// Builds a SubService from the given strings only so that the licence provider can be
        /// asked about each SIMS installation. If any of the three Version.Parse calls throws, no
        /// school is checked and the exception goes through LogErrors.
        /// </summary>
        public IEnumerable<SchoolWithSimsVersionCheck> GetPackageCompatibilityOfSchoolSimsVersion(string fullyQualifiedName, string version, string minimumSimsVersion, string maximumSimsVersion)
        {
            return LogErrors(() =>
        {
            var schoolsWithCompatibilities = new List<SchoolWithSimsVersionCheck>();
            var subService = new SubService()
            {
                FullyQualifiedName = fullyQualifiedName,
                Version = Common.Version.Parse(version),
                MaximumSimsVersion = Common.Version.Parse(maximumSimsVersion),
                MinimumSimsVersion = Common.Version.Parse(minimumSimsVersion),
            };

            foreach (var installation in _simsInstallationSettingsService.GetSimsInstallations())
            {
                try
                {
                    var licenseType = _licenseInformationProvider.GetLicenseTypeForSchool(installation, subService);
                    // Only the two licensed outcomes add an entry. A school with any other licence
                    // type is left out of the result instead of being reported as incompatible.
                    switch (licenseType)
                    {
                        case LicenseType.LicensedWithIncorrectSimsVersion:
                            schoolsWithCompatibilities.Add(new SchoolWithSimsVersionCheck()
                            {
                                HasCompatibleSimsVersion = false,
                                SchoolName = installation.SchoolName
                            });
                            break;
                        case LicenseType.LicensedWithCorrectSimsVersion:
                            {
                                schoolsWithCompatibilities.Add(new SchoolWithSimsVersionCheck()
                                {
                                    HasCompatibleSimsVersion = true,
                                    SchoolName = installation.SchoolName
                                });
                                break;
                            }
                    }
                }
                catch (Exception exception)
                {
                    // Errors for one installation are logged and that school is skipped, so the
                    // remaining schools are still checked.
                    _logger.Error(string.Format("Unable to check school:{0} for compatibility with package. Exception:{1}", installation.SchoolName, exception));
                }
            }



            return schoolsWithCompatibilities;
        }, GetPackageCompatibilityOfSchoolSimsVersionValidation);
        }

        /// <summary>
        /// Reads the count and then resets it, so each call returns the updates counted since the
        /// previous reset. For example, three updates followed by two calls return 3 and then 0, if
        /// no new update happens in between.
        /// </summary>
        public int NumberOfAutoUpdates()
        {
            return LogErrors(() =>
                {
                    var numberOfUpdates = _autoInstallFeedbackTracker.GetNumberOfUpdates();
                    _autoInstallFeedbackTracker.ResetNumberOfUpdates();
                    return numberOfUpdates; 
                }, NumberOfAutoUpdatesValidation);
        }

        /// <summary>
        /// Same read-then-reset pattern as NumberOfAutoUpdates, applied to the error counter.
        /// </summary>
        public int NumberOfAutoUpdateErrors()
        {
            return LogErrors(() =>
                {
                    var numberOfErrors = _autoInstallFeedbackTracker.GetNumberOfErrors();
                    _autoInstallFeedbackTracker.ResetNumberOfErrors();
                    return numberOfErrors;
                }, NumberOfAutoUpdateErrorsValidation);
        }

        /// <summary>
        /// Passes the result of the settings file validator through; a thrown exception is logged
        /// with the schema-check message.
        /// </summary>
        public SettingsFileStatus FileStatusCheck()
        {
            return LogErrors(() =>
                                 {
                                     return _settingsFileValidator.FileStatusCheck();
                                 }, DoesXmlMatchSchemaCheckValidation);
        }

        public bool HasReadJsonFileSuccessfully()
        {
            return LogErrors(() =>
                                 {
                                     return _packageManager.HasReadJsonFileSuccessfully();
                                 }, PackageJsonCheckValidation);
        }

        public string AssemblyVersion()
        {
            return LogErrors(() =>
                                 {
                                     return Assembly.GetExecutingAssembly().GetName().Version.ToString();
                                 }, GetAssemblyVersionValidation);
        }

        /// <summary>
        /// Returns true only when auto update is off and at least one package is licensed to any
        /// school. With auto update on, the answer is false and package discovery is not queried.
        /// </summary>
        public bool IsThereAPackageToInstall()
        {
            return LogErrors(() =>
                                 {
                                    if (!_packageAutoInstallAndUpdateProvider.Get().AutoUpdate)
                                    {
                                        return _packageDiscovery.GetPackagesLicensedToAnySchool().Any();
                                    }

                                    return false;
                                 }, PackageCheckValidation);
        }

        public IEnumerable<PackageFqnWithDatesOfLogs> GetLogsForMenu()
        {
            return LogErrors(() =>
                                 {
                                     return _logInformationProvider.GetLogsForMenu();
                                 }, GetLogsForMenuValidation);
        }

        /// <summary>
        /// Applies the proxy to the host only. Unlike SaveProxySettings, nothing is persisted, so
        /// the change is not written through the proxy provider.
        /// </summary>
        public void UpdateDefaultWebProxy(ProxySettings proxySettings)
        {
            LogErrors(() =>
                                 {
                                     _host.SetProxySettings(proxySettings);
                                 }, UpdateDefaultWebProxyError);
        }

        /// <summary>
        /// This and the following pass-through methods are not wrapped in LogErrors, so their
        /// exceptions reach the caller without being logged here.
        /// </summary>
        public void LogError(string error)
        {
            _logger.Error(error);
        }

        public void LogInfo(string info)
        {
            _logger.Information(info);
        }

        /// <summary>
        /// ApplyAllChanges also clears this flag, but only after a restart of every service with no
        /// errors.
        /// </summary>
        public void SetRestartServicesFlag(bool value)
        {
            _simsInstallationSettingsService.SetRestartServicesFlag(value);
        }

        public bool GetRestartServicesFlag()
        {
            return _simsInstallationSettingsService.GetRestartServicesFlag();
        }

        public string GetMessageHubName()
        {
            return _configurationSettings.MessageHubName;
        }

        public string GetWebConfigurationInterfacePort()
        {
            return _configurationSettings.WebConfigurationInterfacePort;
        }

        /// <summary>
        /// The failure message embeds the requested file name and date, so a logged error
        /// identifies which log could not be read.
        /// </summary>
        public IEnumerable<string> GetLog(string logFileName, string logDate)
        {
            return LogErrors(() =>
                                    {
                                        return _logInformationProvider.GetLog(logFileName, logDate);
                                    }, string.Format(GetLogInformationValidation, logFileName, logDate));
        }

        /// <summary>
        /// Wraps a function and Logs any exception that occurs when it is executed. 
        /// </summary>
        /// <typeparam name="T">Return type of function</typeparam>
        /// <param name="function">Function to wrap</param>
        /// <param name="messageValidation">A message to help detail any exception that occurs</param>
        private T LogErrors<T>(Func<T> function, string messageValidation)
        {
            try
            {
                // A body that returns a value binds to this overload; a body with no return, as in
                // Install and UpdateDefaultWebProxy, binds to the Action overload below.
                return function.Invoke();
            }
            catch (Exception exception)
            {
                _logger.Error(messageValidation, exception);
                // A bare throw rethrows the same exception with its original stack trace, after
                // the message has been logged.
                throw;
            }
        }

        /// <summary>
        /// Wrapper of an action that logs any errors that may happen in the body of the action. 
        /// </summary>
        /// <param name="action">Actioon to wrap</param>
        /// <param name="messageValidation">A message to help detail any exception that occurs</param>
        private void LogErrors(Action action, string messageValidation)
        {
            try
            {
                action.Invoke();
            }
            catch (Exception exception)
            {
                // Logs with the caller's message and rethrows, exactly as the generic overload
                // does.
                _logger.Error(messageValidation, exception);
                throw;
            }
        }
    }
}
