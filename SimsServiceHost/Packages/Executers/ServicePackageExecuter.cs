/*
 * Drives one service package through its lifecycle inside an application domain from
 * IAppDomainFactory, where an IHostedService created by IHostedServiceFactory does the work. Load,
 * Start, Stop and Unload each wrap a lambda in ChangeOperation. ChangeOperation runs the lambda
 * under a lock on the executer, turns any exception into a logged ValidationError and puts the
 * status back to its value on entry. Each lambda checks _serviceStatus first. When a call is out
 * of order it logs and returns the current status without an error, so the expected order is Load,
 * Start, Stop, Unload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CuttingEdge.Conditions;
using SimsServiceHost.Common;
using SimsServiceHost.Common.Configuration.Interfaces;
using SimsServiceHost.Common.Enums;
using SimsServiceHost.Common.FileSystem.Interfaces;
using SimsServiceHost.Common.Models;
using SimsServiceHost.Common.Proxy;
using SimsServiceHost.Common.Services.Model;
using SimsServiceHost.InternalServices;
using SimsServiceHost.Loader;
using SimsServiceHost.Loader.AppDomain.Interfaces;
using SimsServiceHost.Loader.Models;
using SimsServiceHost.Packages.Executers.Interfaces;
using SimsService.Shared.Implementation;
using SimsService.Shared.SDK;

namespace SimsServiceHost.Packages.Executers
{
    class ServicePackageExecuter : IPackageExecuter
    {
        private readonly InstalledPackage _installedPackage;
        private readonly ILogger _logger;
        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly IProxyProvider _proxyProvider;
        private readonly ISimsInstallationSettingsService _simsInstallationSettingsService;
        private readonly IAppDomainFactory _appDomainFactory;
        private readonly IHostedServiceFactory _hostedServiceFactory;
        private readonly ILicenseService _licenseService;
        private readonly IConfigurationSettings _configurationSettings;
        /// <summary>
        /// _appDomain and _hostedService are set by a successful Load and cleared by Unload. Start,
        /// Stop and SetProxySettings use them without null checks.
        /// </summary>
        private IAppDomain _appDomain;
        private IHostedService _hostedService;
        /// <summary>
        /// A full cycle goes Unloaded, Loading, Stopped, Starting, Started, Stopping, Stopped,
        /// Unloading, Unloaded. The four transient values are set only while an operation runs
        /// inside ChangeOperation.
        /// </summary>
        private SubServiceStatus _serviceStatus;

        public ServicePackageExecuter(InstalledPackage installedPackage, ILogger logger, IFileSystemProvider fileSystemProvider,
            IProxyProvider proxyProvider, ISimsInstallationSettingsService simsInstallationSettingsService,
            IAppDomainFactory appDomainFactory, IHostedServiceFactory hostedServiceFactory,
            ILicenseService licenseService, IConfigurationSettings configurationSettings)
        {
            // Every dependency is checked once here, so the rest of the class uses the fields
            // without null checks.
            Condition.Requires(installedPackage, "installedPackage").IsNotNull();
            Condition.Requires(logger, "logger").IsNotNull();
            Condition.Requires(fileSystemProvider, "fileSystemProvider").IsNotNull();
            Condition.Requires(proxyProvider, "proxyProvider").IsNotNull();
            Condition.Requires(simsInstallationSettingsService, "simsInstallationSettingsService").IsNotNull();
            Condition.Requires(appDomainFactory, "appDomainFactory").IsNotNull();
            Condition.Requires(hostedServiceFactory, "hostedServiceFactory").IsNotNull();
            Condition.Requires(licenseService, "licenseService").IsNotNull();
            Condition.Requires(configurationSettings, "configurationSettings").IsNotNull();

            _installedPackage = installedPackage;
            _logger = logger;
            _fileSystemProvider = fileSystemProvider;
            _proxyProvider = proxyProvider;
            _simsInstallationSettingsService = simsInstallationSettingsService;
            _appDomainFactory = appDomainFactory;
            _hostedServiceFactory = hostedServiceFactory;
            _licenseService = licenseService;
            _configurationSettings = configurationSettings;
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

        public SubServiceStatusWithErrors Load()
        {
            Func<SubServiceStatus> operation = () =>
            {
                // Only an Unloaded executer can load. For example, calling Load while Started
                // returns Started with an empty error set.
                if (_serviceStatus != SubServiceStatus.Unloaded)
                {
                    _logger.Debug($"Subservice {Package.Manifest.FullyQualifiedName} cannot be loaded as it is currently loaded.");
                    return _serviceStatus;
                }
                // If anything below throws, ChangeOperation resets Loading to the status read when
                // Load was called.
                _serviceStatus = SubServiceStatus.Loading;
                _logger.Debug($"Loading {Package.Manifest.FullyQualifiedName}");
                // Domain creation sits outside the try: if it throws there is no domain to unload,
                // and ChangeOperation alone handles the failure.
                CreateApplicationDomain();
                try
                {
                    _hostedService = _hostedServiceFactory.CreateHostedService(_appDomain, _proxyProvider, _installedPackage,
                        _configurationSettings.DataStoreLocation);
                    _serviceStatus = SubServiceStatus.Stopped;
                }
                catch
                {
                    // On failure the new domain is unloaded and cleared, so a later Load starts
                    // from nothing. The rethrow lets ChangeOperation log the error and restore
                    // Unloaded.
                    _appDomain.Unload();
                    _appDomain = null;
                    throw;
                }
                return _serviceStatus;
            };
            // _serviceStatus is read here, before ChangeOperation takes its lock, and that value
            // is what a failure restores.
            return ChangeOperation("loading", operation, _serviceStatus);
        }

        /// <summary>
        /// Start, Stop and Unload are explicit interface implementations, reachable only through
        /// IPackageExecuter, while Load is public.
        /// </summary>
        SubServiceStatusWithErrors IPackageExecuter.Start()
        {
            Func<SubServiceStatus> operation = () =>
            {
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
                    // Only SIMS installations the license service accepts for this package and its
                    // version range are passed on. If none is licensed, the status returns to
                    // Stopped and the call reports no errors, so the caller sees no change rather
                    // than a failure.
                    var licensedSims = _licenseService.GetLicensedInstallations(subService, sims);
                    if (licensedSims.Any())
                    {
                        // The hosted service receives the package's service folder and the
                        // licensed installations.
                        var execFolderLocation = _fileSystemProvider.ServiceFolder(_installedPackage.Manifest.FullyQualifiedName);
                        _hostedService.Start(execFolderLocation, licensedSims);
                        _serviceStatus = SubServiceStatus.Started;
                    }
                    else
                    {
                        _serviceStatus = SubServiceStatus.Stopped;
                    }
                }
                return _serviceStatus;
            };
            return ChangeOperation("starting", operation, _serviceStatus);
        }

        SubServiceStatusWithErrors IPackageExecuter.Stop()
        {
            Func<SubServiceStatus> operation = () =>
            {
                // Only Started can stop. If _hostedService.Stop throws, ChangeOperation puts the
                // status back to Started.
                if (_serviceStatus != SubServiceStatus.Started)
                {
                    _logger.Debug($"Subservice {Package.Manifest.FullyQualifiedName} cannot be stopped as it is not currently started");
                    return _serviceStatus;
                }
                _serviceStatus = SubServiceStatus.Stopping;
                _hostedService.Stop();
                _serviceStatus = SubServiceStatus.Stopped;
                return _serviceStatus;
            };
            return ChangeOperation("stopping", operation, _serviceStatus);
        }

        SubServiceStatusWithErrors IPackageExecuter.Unload()
        {
            Func<SubServiceStatus> operation = () =>
            {
                // Only Stopped is accepted, which is the status after a successful Load and after
                // a Stop, so a started service must be stopped first.
                if (_serviceStatus != SubServiceStatus.Stopped)
                {
                    _logger.Debug($"Subservice {Package.Manifest.FullyQualifiedName} cannot be unloaded as it is not currently stopped or loaded");
                }
                else
                {
                    _serviceStatus = SubServiceStatus.Unloading;
                    // The hosted service is disposed before its domain is unloaded, while the
                    // domain it was created in is still loaded.
                    DisposeHostedService();
                    _appDomain.Unload();
                    _serviceStatus = SubServiceStatus.Unloaded;
                    _hostedService = null;
                    _appDomain = null;

                }
                return _serviceStatus;
            };
            return ChangeOperation("unloading", operation, _serviceStatus);
        }

        public void SetProxySettings(ProxySettings proxySettings)
        {
            // Goes straight to the hosted service with no lock or status check. It therefore needs
            // an executer that has loaded successfully and not been unloaded; otherwise
            // _hostedService is null.
            _hostedService.SetProxySettings(proxySettings);
        }

        public Common.Version MinimumSimsVersion
        {
            get { return _installedPackage.MinimumSimsVersion; }
        }

        public Common.Version MaximumSimsVersion
        {
            get { return _installedPackage.MaximumSimsVersion; }
        }

        /// <summary>
        /// Serializes lifecycle operations with a lock on the instance. A completed operation
        /// returns its status and an empty error set. If the operation throws, the error is logged
        /// with the operation name, _serviceStatus is reset to beforeStatus, and that status comes
        /// back with one ValidationError.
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
                // For example, a Stop that throws while Started gets the message "Error stopping
                // service" followed by the package name, and returns Started.
                var errorMessage = string.Format("Error {0} service {1}.", operationName, Package.Manifest.FullyQualifiedName);
                _logger.Error(errorMessage, e);
                var errors = new List<ValidationError> {new ValidationError(errorMessage)};
                _serviceStatus = beforeStatus;
                return new SubServiceStatusWithErrors
                       {
                           SubServiceStatus = beforeStatus,
                           ErrorResults = new ValidationResult(errors)
                       };
            }
        }

        private void CreateApplicationDomain()
        {
            // The domain is based on the installation folder and the package config, and is named
            // by HostName.
            _appDomain = _appDomainFactory.Create(_installedPackage.InstallationFolder, _installedPackage.Config, HostName);
            _logger.Debug($"Application domain created for {_installedPackage.Manifest.FullyQualifiedName}");          
        }

        private string HostName
        {
            // For example, a package named Example.Pkg gets the host name Example.Pkg.host.
            get { return $"{_installedPackage.Manifest.FullyQualifiedName}.host"; }
        }

        private void DisposeHostedService()
        {
            // Null-safe, and disposes only hosted services that implement IDisposable; the field
            // is cleared either way.
            if (_hostedService == null) return;
            var disposableHostService = _hostedService as IDisposable;
            if (disposableHostService != null)
            {
                disposableHostService.Dispose();
            }
            _hostedService = null;
        }
    }
}
