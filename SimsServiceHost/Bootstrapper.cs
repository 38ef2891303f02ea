/*
 * Builds the application's Unity container. RegisterDependencies maps each service interface to
 * its implementation, creates the log folder partway through, then builds one Host from resolved
 * services and registers it as the IHost instance. The finished container is kept in a static
 * field that Container() hands out, so RegisterDependencies must run before anything calls
 * Container(). Most registrations are transient, and a few are held as one instance per container.
 */
namespace SimsServiceHost
{
    using CassiniWebAdapter;
    using Common.FileSystem;
    using Common.FileSystem.Interfaces;
    using Common.Proxy;
    using Common.Services;
    using Common.Services.Packages;
    using Common.Services.Packages.AgoraFmsClient;
    using Common.Services.Packages.PartnerHrpClient;
    using Common.Services.Packages.TeacherApp;
    using Common.Configuration.Interfaces;
    using Databases;
    using Common.DatabaseUpdate;
    using Common.Crypto;
    using InternalServices;
    using InternalServices.Implementaton;
    using Loader;
    using Loader.AppDomain.Interfaces;
    using Loader.AppDomain;
    using Loader.Certificates;
    using Loader.Logging;
    using Microsoft.Owin.Hosting;
    using Unity;
    using Unity.Lifetime;
    using Owin;
    using Packages.Discovery;
    using Packages.Discovery.Interfaces;
    using Packages.Executers;
    using Packages.Executers.Interfaces;
    using Packages.Managment;
    using Packages.Managment.Interfaces;
    using Packages.Unpackers;
    using Packages.Unpackers.Interfaces;
    using Patches;
    using Patches.Implementation;
    using ServiceHosting;
    using Services.Implementation;
    using Services.Packages.AgoraFmsClient;
    using Services.Packages.AgoraFmsClient.Implementation;
    using Services.Packages.Multiview;
    using Services.Packages.PartnerHrpClient;
    using Services.Packages.PartnerHrpClient.Implementation;
    using Services.Packages.TeacherAppServices;
    using Services.Packages.TeacherAppServices.Implementation;
    using SimsService.Shared.SDK;

    /// <summary>
    /// Injection bootstrapper.
    /// </summary>
    public static class Bootstrapper
    {
        /// <summary>
        /// Set only at the end of RegisterDependencies; a second call to that method replaces it
        /// with the new container.
        /// </summary>
        private static IUnityContainer _serviceHostContainer;

        /// <summary>
        /// Returns null until RegisterDependencies has completed, because the field is assigned
        /// only after every registration and the Host build succeed.
        /// </summary>
        public static IUnityContainer Container()
        {
            return _serviceHostContainer;
        }

        /// <summary>
        /// Registers dependencies.
        /// </summary>
        /// <param name="container">The container.</param>
        public static void RegisterDependencies(IUnityContainer container)
        {
            // Registrations without a lifetime manager are transient in Unity: every Resolve
            // builds a new instance.
            container.RegisterType<ISerializer, Serializer>();
            container.RegisterType<IAppSettingsMigration, AppSettingsMigration>();
            container.RegisterType<IPackageDiscovery, PackageDiscovery>();
            container.RegisterType<IActivationService, ActivationService>();
            container.RegisterType<IPackageExecuterFactory, PackageExecuterFactory>();
            container.RegisterType<IManagementServiceHost, ManagementServiceHost>();
            container.RegisterType<IBearerTokenService, BearerTokenService>();
            container.RegisterType<IPackageManager, PackageManager>();
            container.RegisterType<IInstallManager, InstallManager>();
            container.RegisterType<IFileSystemProvider, FileSystemProvider>();
            container.RegisterType<IPackageAutoInstallAndUpdateProvider, PackageAutoInstallAndUpdateProvider>();
            container.RegisterType<IProxyProvider, ProxyProvider>();
            // ContainerControlledLifetimeManager makes this a single shared instance per
            // container, so the Host built below and any later resolution get the same manager
            // object.
            container.RegisterType<IAutoInstallAndUpdaterManager, AutoInstallAndUpdaterManager>(new ContainerControlledLifetimeManager());
            container.RegisterType<ISettingsResourceDownloader, SettingsResourceDownloader>();
            container.RegisterType<IFileManager, FileManager>();
            container.RegisterType<ICryptoProvider, CryptoProvider>();
            // Two interfaces map to the same class, but as transient registrations each resolve of
            // either interface yields its own CryptoProvider instance.
            container.RegisterType<ICryptoHelper, CryptoProvider>();
            container.RegisterType<IDatabaseUpdateProvider, DatabaseUpdateProvider>();
            container.RegisterType<IAgoraFmsConfigurationService, AgoraFmsConfigurationService>();
            container.RegisterType<IFmsClientForAgoraFmsDatabasesSerialiser, FmsClientForAgoraFmsDatabasesSerialiser>();
            container.RegisterType<IFmsClientForAgoraAdditionalSettingsProvider, FmsClientForAgoraAdditionalSettingsProvider>();
            container.RegisterType<ITeacherAppServicesConfigurationService, TeacherAppServicesConfigurationService>();
            container.RegisterType<ITeacherAppServicesConfigurationSerializer, TeacherAppServicesConfigurationSerializer>();
            container.RegisterType<ITeacherAppConfigurationProvider, TeacherAppConfigurationProvider>();
            container.RegisterType<ISimsDataProvider, SimsDataProvider>();
            container.RegisterType<ISimsSqlServerVersionFetcher, SimsInstallationVersionFetcher>();
            container.RegisterType<ISimsInstallationVersionProvider, SimsInstallationVersionProvider>();
            container.RegisterType<ISimsInstallationSettingsProvider, SimsInstallationSettingsProvider>();
            container.RegisterType<ISimsInstallationSettingsService, SimsInstallationSettingsService>();
            // SimsInstallationSettingsProvider sits behind three interfaces here and above; being
            // transient, resolving each interface creates a separate object, so no state is shared
            // between them.
            container.RegisterType<IHostedSimsAdditionalSettingsWriter, SimsInstallationSettingsProvider>();
            container.RegisterType<ISchoolWriter, SimsInstallationSettingsProvider>();
            container.RegisterType<ILicenseInformationProvider, LicenseInformationProvider>();
            container.RegisterType<ILicenseService, LicenseService>();
            container.RegisterType<IZipFileService, ZipFileService>();
            container.RegisterType<IPackageUnpackerFactory, PackageUnpackerFactory>();
            // The three unpackers share one interface and differ only by registration name, so a
            // lookup must pass exactly one of these strings; ResolveAll on IPackageUnpacker
            // returns all three named entries.
            container.RegisterType<IPackageUnpacker, ServicePackageUnpacker>("ServicePackageUnpacker");
            container.RegisterType<IPackageUnpacker, ToolPackageUnpacker>("ToolPackageUnpacker");
            container.RegisterType<IPackageUnpacker, HostServicePackageUnpacker>("HostServicePackageUnpacker");
            container.RegisterType<IAutoInstallAndUpdaterManager, AutoInstallAndUpdaterManager>(new ContainerControlledLifetimeManager());
            container.RegisterType<IAutoInstallAndUpdater, AutoInstallAndUpdater>();
            // Held as one instance per container, so whatever it records stays on a single object
            // for the container's lifetime.
            container.RegisterType<IAutoInstallFeedbackTracker, AutoInstallFeedbackTracker>(new ContainerControlledLifetimeManager());
            container.RegisterType<IConnectionStringFactory, SqlConnectionStringFactory>();
            container.RegisterType<ILogger, Log4NetAdapter>();
            container.RegisterType<IProxySetter, ProxySetter>();
            container.RegisterType<ISettingsFileValidator, SettingsFileValidator>();
            container.RegisterType<IAppDomainFactory, AppDomainFactory>();
            container.RegisterType<IHostedServiceFactory, HostedServiceFactory>();
            container.RegisterType<ILogInformationProvider, LogInformationProvider>();
            container.RegisterType<ICertificateProvider, CertificateProvider>();
            container.RegisterType<IDateTimeProvider, DateTimeProvider>();
            container.RegisterType<ISchoolService, SchoolService>();
            container.RegisterType<ISettingsFileGenerator, SettingsFileGenerator>();
            container.RegisterType<IFileProvider, FileProvider>();
            container.RegisterType<IMultiviewSettingSerialiser, MultiviewSettingSerialiser>();
            container.RegisterType<IPatchInstaller, PatchInstaller>();
            container.RegisterType<ISignatureVerifier, SignatureVerifier>();
            // Runs during registration, so every interface FileSystemProvider's constructor needs
            // must already be registered above this call, or Unity cannot build it. The log folder
            // therefore exists before the Host and later services are created.
            container.Resolve<IFileSystemProvider>().CreateLogFolderIfNotExists();
            
            container.RegisterType<IHrpClientConfigurationService, HrpClientConfigurationService>();
            container.RegisterType<IHrpClientSettingSerialiser, HrpClientSettingSerialiser>();
            container.RegisterType<IHrpClientSettingsProvider, HrpSettingsProvider>();

            container.RegisterType<IWebPipeline, WebPipeline>();
            // Registers the container under IUnityContainer so any class taking that interface in
            // its constructor receives this same container.
            container.RegisterInstance(container);
            // The Host is built eagerly here rather than by Unity, so each dependency is resolved
            // exactly once at this point, and transient services it receives live as long as the
            // Host. IConfigurationSettings is not registered in this method, so the caller must
            // register it before calling RegisterDependencies, or this Resolve fails. Every other
            // interface passed here must be registered above.
            container.RegisterInstance<IHost>(
                new Host(
                    container.Resolve<ILogger>(),
                    container.Resolve<IConfigurationSettings>(),
                    container.Resolve<IPackageDiscovery>(),
                    container.Resolve<IPackageExecuterFactory>(),
                    container.Resolve<IManagementServiceHost>(),
                    container.Resolve<IInstallManager>(),
                    container.Resolve<IFileSystemProvider>(),
                    container.Resolve<IAutoInstallAndUpdaterManager>(),
                    container.Resolve<ISimsInstallationSettingsService>(),
                    container.Resolve<IWebPipeline>(),
                    container.Resolve<ILicenseService>(),
                    container.Resolve<IProxySetter>(),
                    container.Resolve<IProxyProvider>(),
                    container.Resolve<ISettingsFileValidator>()));

            // Assigned last, so Container() never exposes a partly registered container.
            _serviceHostContainer = container;
        }
    }
}
