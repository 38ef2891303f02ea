/*
 * Keeps one package executer per installed package, keyed case-insensitively by fully qualified
 * name, and drives each through load, start, stop and unload. Load sets up the folders, proxy,
 * management service and web console, loads each discovered package, and then hands itself to the
 * auto installer and updater. Install, Uninstall and PackageCheck change the set of executers,
 * while the per-package methods act on one entry. Packages of type Tool stay in the map but are
 * skipped by the lifecycle calls. The map is guarded by _sync, and callers iterate over copies
 * taken under that lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SimsService.Shared.Implementation;
using SimsService.Shared.SDK;
using SimsServiceHost.Common;
using SimsServiceHost.Common.Configuration.Interfaces;
using SimsServiceHost.Common.Enums;
using SimsServiceHost.Common.FileSystem.Interfaces;
using SimsServiceHost.Common.Models;
using SimsServiceHost.Common.Proxy;
using SimsServiceHost.Common.Services.Model;
using SimsServiceHost.InternalServices;
using SimsServiceHost.Loader.Models;
using SimsServiceHost.Packages.Discovery.Interfaces;
using SimsServiceHost.Packages.Executers.Interfaces;
using SimsServiceHost.ServiceHosting;

namespace SimsServiceHost
{
    /// <summary>
    /// Service host responsible for core sims service host functionality: it holds one executer per installed package.
    /// </summary>
    internal class Host : IHost
    {
        private const string ToolType = "Tool";
        private readonly ILogger _logger;
        private readonly IConfigurationSettings _configurationSettings;
        private readonly IPackageDiscovery _packageDiscovery;
        private readonly IPackageExecuterFactory _packageExecuterFactory;
        private readonly IManagementServiceHost _managementServiceHost;
        private readonly IInstallManager _installManager;
        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly IAutoInstallAndUpdaterManager _autoInstallAndUpdaterManager;
        private readonly ISimsInstallationSettingsService _simsInstallationSettingsService;
        private readonly IWebPipeline _webPipeline;
        private readonly ILicenseService _licenseService;
        private readonly IProxySetter _proxySetter;
        private readonly IProxyProvider _proxyProvider;
        private readonly ISettingsFileValidator _settingsFileValidator;
        /// <summary>
        /// Case-insensitive, so "Pkg.A" and "pkg.a" name the same executer.
        /// </summary>
        private readonly Dictionary<string, IPackageExecuter> _executers = new Dictionary<string, IPackageExecuter>(StringComparer.OrdinalIgnoreCase);
        private readonly object _sync = new object();
        /// <summary>
        /// Returned by Load, Install, Uninstall, Start and Stop. Install and Uninstall reset it to
        /// Running even when they throw.
        /// </summary>
        private HostMode _mode = HostMode.Inactive;
        /// <summary>
        /// Records that the management host and web pipeline were started, so Stop tears them down
        /// only once.
        /// </summary>
        private bool _servicesStarted;

        public Host(ILogger logger, IConfigurationSettings configurationSettings, IPackageDiscovery packageDiscovery,
            IPackageExecuterFactory packageExecuterFactory, IManagementServiceHost managementServiceHost,
            IInstallManager installManager, IFileSystemProvider fileSystemProvider,
            IAutoInstallAndUpdaterManager autoInstallAndUpdaterManager,
            ISimsInstallationSettingsService simsInstallationSettingsService, IWebPipeline webPipeline,
            ILicenseService licenseService, IProxySetter proxySetter, IProxyProvider proxyProvider,
            ISettingsFileValidator settingsFileValidator)
        {
            _logger = logger;
            _configurationSettings = configurationSettings;
            _packageDiscovery = packageDiscovery;
            _packageExecuterFactory = packageExecuterFactory;
            _managementServiceHost = managementServiceHost;
            _installManager = installManager;
            _fileSystemProvider = fileSystemProvider;
            _autoInstallAndUpdaterManager = autoInstallAndUpdaterManager;
            _simsInstallationSettingsService = simsInstallationSettingsService;
            _webPipeline = webPipeline;
            _licenseService = licenseService;
            _proxySetter = proxySetter;
            _proxyProvider = proxyProvider;
            _settingsFileValidator = settingsFileValidator;
        }

        public HostMode Load()
        {
            _fileSystemProvider.CreateIfNotExists();
            _fileSystemProvider.CreatePackageRootFolderIfNotExists();
            _fileSystemProvider.CreateLogFolderIfNotExists();

            // The provider's proxy is applied before the services start and any package loads.
            _proxySetter.ConfigureWebProxy(_proxyProvider.Get());
            var settingsFileStatus = _settingsFileValidator.FileStatusCheck();
            // A problem with the settings file is only logged, and startup carries on.
            if (settingsFileStatus != SettingsFileStatus.NoErrors)
            {
                _logger.Warning(string.Format("Settings file check: {0}", settingsFileStatus));
            }

            _managementServiceHost.Start();
            _servicesStarted = true;
            // A failing web console is logged and does not stop the packages from loading.
            try
            {
                _webPipeline.Start();
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to start the web management console", ex);
            }

            // A null result from discovery counts as no packages, and null entries are skipped. A
            // package that fails to load is logged while the rest still load. Packages are only
            // loaded here, not started.
            foreach (var package in (_packageDiscovery.GetInstalledPackages() ?? Enumerable.Empty<InstalledPackage>()).Where(x => x != null))
            {
                try
                {
                    LoadPackage(package);
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Failed to load package {0}", package.Manifest.FullyQualifiedName), ex);
                }
            }

            // Started last, once the map holds every package that loaded.
            _autoInstallAndUpdaterManager.Start(this);
            _mode = HostMode.Running;
            return _mode;
        }

        public void PackageCheck(IEnumerable<InstalledPackage> packages)
        {
            foreach (var package in packages.Where(x => x != null))
            {
                // Unknown packages are loaded and, unless they are tools, started. Packages
                // already held only have their prerequisites checked again.
                if (Find(package.Manifest.FullyQualifiedName) == null)
                {
                    var executer = LoadPackage(package);
                    if (executer != null && executer.Package.Manifest.Type != ToolType)
                    {
                        LogErrors(package.Manifest.FullyQualifiedName, executer.Start().ErrorResults);
                    }
                }
                else
                {
                    _installManager.VerifyPrerequisites(package);
                }
            }
        }

        public void SetProxySettings(ProxySettings proxySettings)
        {
            _proxySetter.ConfigureWebProxy(proxySettings);
            // Unloaded executers and tools are skipped. An executer that throws is logged, and the
            // others still receive the settings.
            foreach (var executer in Executers().Where(x => x.Status != SubServiceStatus.Unloaded && x.Package.Manifest.Type != ToolType))
            {
                try
                {
                    executer.SetProxySettings(proxySettings);
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Failed to pass proxy settings to {0}", executer.Package.Manifest.FullyQualifiedName), ex);
                }
            }
        }

        public HostMode Install(string versionQualifiedName, bool isAutoUpdate)
        {
            _mode = HostMode.Installing;
            try
            {
                // The last four dot-separated parts are the version, so "Foo.Bar.1.2.3.4" gives
                // "Foo.Bar". With four or fewer parts the name comes out empty.
                var parts = versionQualifiedName.Split('.');
                var fullyQualifiedName = string.Join(".", parts.Take(parts.Length - 4));
                var executer = Find(fullyQualifiedName);
                // The download runs before the old executer is stopped, so a download that throws
                // leaves the running package as it was. The flag tells it whether an executer is
                // already held.
                var downloadLocation = _installManager.Download(versionQualifiedName, executer != null);
                if (executer != null)
                {
                    StopAndUnload(executer);
                    Remove(fullyQualifiedName);
                }

                // Installed after the old executer has been stopped, unloaded and taken out of the
                // map.
                _installManager.Install(versionQualifiedName, downloadLocation, isAutoUpdate);

                // Looked up again by name, so the new executer is built from the package as
                // discovery finds it after the install.
                var package = _packageDiscovery.GetInstalledPackage(fullyQualifiedName);
                if (package != null)
                {
                    executer = LoadPackage(package);
                    if (executer != null && package.Manifest.Type != ToolType)
                    {
                        LogErrors(fullyQualifiedName, executer.Start().ErrorResults);
                    }
                }
            }
            finally
            {
                // Runs even when a step throws, and the exception still reaches the caller.
                _mode = HostMode.Running;
            }

            return _mode;
        }

        public HostMode Uninstall(string fullyQualifiedName)
        {
            _mode = HostMode.Uninstalling;
            try
            {
                var executer = Find(fullyQualifiedName);
                if (executer != null)
                {
                    StopAndUnload(executer);
                }

                _installManager.Uninstall(this, fullyQualifiedName);
                // The entry is dropped only after the install manager's Uninstall returns. If that
                // call throws, the stopped executer stays in the map.
                Remove(fullyQualifiedName);
            }
            finally
            {
                _mode = HostMode.Running;
            }

            return _mode;
        }

        public HostMode Start()
        {
            // Only Stopped, non-tool executers are started, and their errors are logged. The
            // restart flag is cleared afterwards whatever those errors were.
            foreach (var executer in Executers().Where(x => x.Status == SubServiceStatus.Stopped && x.Package.Manifest.Type != ToolType))
            {
                LogErrors(executer.Package.Manifest.FullyQualifiedName, executer.Start().ErrorResults);
            }

            _simsInstallationSettingsService.SetRestartServicesFlag(false);
            _mode = HostMode.Running;
            return _mode;
        }

        public HostMode Stop()
        {
            // The auto installer and updater is stopped before any executer is torn down.
            _autoInstallAndUpdaterManager.Stop();
            foreach (var executer in Executers())
            {
                StopAndUnload(executer);
            }

            lock (_sync)
            {
                // A second Stop skips stopping the services, and so does a Stop after a Load that
                // failed before starting them.
                if (_servicesStarted)
                {
                    _servicesStarted = false;
                    _managementServiceHost.Stop();
                    _webPipeline.Dispose();
                }
            }

            _mode = HostMode.NotRunning;
            return _mode;
        }

        public ValidationResult Load(string fullyQualifiedName)
        {
            // An executer missing from the map is created from the installed package and
            // registered before its Load runs. A name that is not installed throws
            // ArgumentException.
            var executer = Find(fullyQualifiedName);
            if (executer == null)
            {
                var package = _packageDiscovery.GetInstalledPackage(fullyQualifiedName);
                if (package == null)
                {
                    throw new ArgumentException(string.Format("Package {0} is not installed.", fullyQualifiedName));
                }

                executer = Create(package);
            }

            return IsTool(executer) ? NoErrors() : executer.Load().ErrorResults;
        }

        public ValidationResult Unload(string fullyQualifiedName)
        {
            // Unlike Load, a name missing from the map throws ArgumentException through Get.
            var executer = Get(fullyQualifiedName);
            return IsTool(executer) ? NoErrors() : executer.Unload().ErrorResults;
        }

        public SubserviceWithErrors Start(string fullyQualifiedName)
        {
            var executer = Get(fullyQualifiedName);
            if (IsTool(executer))
            {
                return new SubserviceWithErrors { SubService = ToSubService(executer), ErrorResults = NoErrors() };
            }

            // An unloaded executer is loaded first, and Start runs only if that load had no
            // errors. Otherwise the load errors are returned, and the executer stays as the load
            // left it.
            var result = executer.Status == SubServiceStatus.Unloaded ? executer.Load() : null;
            if (result == null || result.ErrorResults.IsValid)
            {
                result = executer.Start();
            }

            return new SubserviceWithErrors { SubService = ToSubService(executer), ErrorResults = result.ErrorResults };
        }

        public SubserviceWithErrors Stop(string fullyQualifiedName)
        {
            var executer = Get(fullyQualifiedName);
            // The returned SubService shows the executer's state after the call, even when Stop
            // reported errors.
            var errors = IsTool(executer) ? NoErrors() : executer.Stop().ErrorResults;
            return new SubserviceWithErrors { SubService = ToSubService(executer), ErrorResults = errors };
        }

        public IEnumerable<SubService> GetServices()
        {
            // Each call builds fresh SubService values, which includes the license check in
            // ToSubService.
            return Executers().Select(ToSubService).ToList();
        }

        // A Tool is unpacked and listed, but never loaded, started, stopped or unloaded.
        private static bool IsTool(IPackageExecuter executer)
        {
            return executer.Package.Manifest.Type == ToolType;
        }

        private static ValidationResult NoErrors()
        {
            return new ValidationResult(Enumerable.Empty<ValidationError>());
        }

        private IPackageExecuter LoadPackage(InstalledPackage package)
        {
            // Create registers the executer before it loads, so a package whose load fails stays
            // in the map and shows in GetServices.
            var executer = Create(package);
            if (executer == null)
            {
                return null;
            }

            if (package.Manifest.Type != ToolType)
            {
                // Prerequisites are verified before Load, and load errors are logged rather than
                // thrown.
                _installManager.VerifyPrerequisites(package);
                LogErrors(package.Manifest.FullyQualifiedName, executer.Load().ErrorResults);
            }

            return executer;
        }

        private IPackageExecuter Create(InstalledPackage package)
        {
            var executer = _packageExecuterFactory.Create(package, _logger);
            if (executer != null)
            {
                lock (_sync)
                {
                    // The assignment overwrites any executer held under the same name, compared
                    // case-insensitively.
                    _executers[package.Manifest.FullyQualifiedName] = executer;
                }
            }

            return executer;
        }

        private void StopAndUnload(IPackageExecuter executer)
        {
            if (executer.Package.Manifest.Type == ToolType)
            {
                return;
            }

            // Unload runs even when Stop reports errors, and each set of errors is logged.
            LogErrors(executer.Package.Manifest.FullyQualifiedName, executer.Stop().ErrorResults);
            LogErrors(executer.Package.Manifest.FullyQualifiedName, executer.Unload().ErrorResults);
        }

        private SubService ToSubService(IPackageExecuter executer)
        {
            var manifest = executer.Package.Manifest;
            var subService = new SubService
            {
                Name = manifest.FriendlyName,
                FullyQualifiedName = manifest.FullyQualifiedName,
                IsConfigurable = executer.Package.IsConfigurable,
                Status = executer.Status,
                Version = manifest.Version,
                Type = manifest.Type,
                ConfigurationPageForSchool = manifest.ConfigurationPageForSchool,
                MultiviewConfiguration = manifest.MultiviewConfiguration,
                ConfigurationFileName = manifest.ConfigurationFileName,
                IsSingleConfiguration = manifest.IsSingleConfiguration,
                MinimumSimsVersion = executer.MinimumSimsVersion,
                MaximumSimsVersion = executer.MaximumSimsVersion
            };

            // A stopped, non-tool package with no licensed installation among the configured SIMS
            // installations is reported as NotReadySchoolNotLicensedForPackage. Only the returned
            // status changes, not the executer.
            if (subService.Status == SubServiceStatus.Stopped && manifest.Type != ToolType
                && !_licenseService.GetLicensedInstallations(subService, _simsInstallationSettingsService.GetSimsInstallations()).Any())
            {
                subService.Status = SubServiceStatus.NotReadySchoolNotLicensedForPackage;
            }

            return subService;
        }

        private IEnumerable<IPackageExecuter> Executers()
        {
            lock (_sync)
            {
                // Returns a copy, so callers can start or stop executers without holding the lock
                // while the map changes.
                return _executers.Values.ToList();
            }
        }

        private IPackageExecuter Find(string fullyQualifiedName)
        {
            lock (_sync)
            {
                IPackageExecuter executer;
                return _executers.TryGetValue(fullyQualifiedName, out executer) ? executer : null;
            }
        }

        private IPackageExecuter Get(string fullyQualifiedName)
        {
            var executer = Find(fullyQualifiedName);
            if (executer == null)
            {
                throw new ArgumentException(string.Format("Package {0} is not loaded.", fullyQualifiedName));
            }

            return executer;
        }

        private void Remove(string fullyQualifiedName)
        {
            lock (_sync)
            {
                // Removing a name that is not present does nothing.
                _executers.Remove(fullyQualifiedName);
            }
        }

        private void LogErrors(string fullyQualifiedName, ValidationResult result)
        {
            // A null or valid result logs nothing. Otherwise each error becomes one line of the
            // form "name: message".
            if (result == null || result.IsValid)
            {
                return;
            }

            foreach (var error in result.Errors)
            {
                _logger.Error(string.Format("{0}: {1}", fullyQualifiedName, error.Message));
            }
        }
    }
}
