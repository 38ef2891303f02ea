/*
 * Picks the executer for an installed package from its manifest's Type string and hands each kind
 * only the dependencies it takes. Service gets the AppDomain and hosted-service factories.
 * SimsService gets the app-settings migration. Tool gets only the file system. Dependencies arrive
 * through the constructor and are shared by every executer this factory creates.
 */
using SimsService.Shared.SDK;
using SimsServiceHost.Common.Configuration.Interfaces;
using SimsServiceHost.Common.FileSystem.Interfaces;
using SimsServiceHost.Common.Proxy;
using SimsServiceHost.InternalServices;
using SimsServiceHost.Loader;
using SimsServiceHost.Loader.AppDomain.Interfaces;
using SimsServiceHost.Loader.Models;
using SimsServiceHost.Packages.Executers.Interfaces;

namespace SimsServiceHost.Packages.Executers
{
    /// <summary>
    ///     Creates the mechanism that runs an installed package, by the package type of its manifest.
    /// </summary>
    internal class PackageExecuterFactory : IPackageExecuterFactory
    {
        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly IProxyProvider _proxyProvider;
        private readonly ISimsInstallationSettingsService _simsInstallationSettingsService;
        private readonly IAppDomainFactory _appDomainFactory;
        private readonly IHostedServiceFactory _hostedServiceFactory;
        private readonly ILicenseService _licenseService;
        private readonly IConfigurationSettings _configurationSettings;
        private readonly IAppSettingsMigration _appSettingsMigration;

        public PackageExecuterFactory(IFileSystemProvider fileSystemProvider, IProxyProvider proxyProvider,
            ISimsInstallationSettingsService simsInstallationSettingsService, IAppDomainFactory appDomainFactory,
            IHostedServiceFactory hostedServiceFactory, ILicenseService licenseService,
            IConfigurationSettings configurationSettings, IAppSettingsMigration appSettingsMigration)
        {
            _fileSystemProvider = fileSystemProvider;
            _proxyProvider = proxyProvider;
            _simsInstallationSettingsService = simsInstallationSettingsService;
            _appDomainFactory = appDomainFactory;
            _hostedServiceFactory = hostedServiceFactory;
            _licenseService = licenseService;
            _configurationSettings = configurationSettings;
            _appSettingsMigration = appSettingsMigration;
        }

        /// <summary>
        /// The logger is supplied per call and handed to the new executer, not stored by the
        /// factory.
        /// </summary>
        public IPackageExecuter Create(InstalledPackage installedPackage, ILogger logger)
        {
            // Matching is exact and case-sensitive. Any other Type, including null, falls to
            // default and returns null, so callers must check the result.
            switch (installedPackage.Manifest.Type)
            {
                case "Service":
                    return new ServicePackageExecuter(installedPackage, logger, _fileSystemProvider, _proxyProvider,
                        _simsInstallationSettingsService, _appDomainFactory, _hostedServiceFactory, _licenseService, _configurationSettings);
                case "SimsService":
                    return new SimsServicePackageExecuter(installedPackage, logger, _proxyProvider, _simsInstallationSettingsService,
                        _configurationSettings, _appSettingsMigration, _licenseService);
                case "Tool":
                    // Tool executers are given no license, proxy or installation settings service.
                    return new ToolPackageExecuter(installedPackage, logger, _fileSystemProvider);
                default:
                    return null;
            }
        }
    }
}
