/*
 * Wires the shared services into a Unity container so they can be resolved by interface. The
 * configuration settings go in as a ready-made instance carrying the data store location, and
 * RegisterDependencies must run before any of these interfaces is resolved.
 */
using Unity;
using Unity.Lifetime;
using SimsServiceHost.Common.Configuration;
using SimsServiceHost.Common.Configuration.Interfaces;
using SimsServiceHost.Common.Services;
using SimsServiceHost.Common.Services.Client;
using SimsServiceHost.Common.Services.Client.Packages.AgoraFmsClient;
using SimsServiceHost.Common.Services.Client.Packages.Multiview;
using SimsServiceHost.Common.Services.Client.Packages.PartnerHrpClient;
using SimsServiceHost.Common.Services.Client.Packages.TeacherApp;
using SimsServiceHost.Common.Services.Packages.AgoraFmsClient;
using SimsServiceHost.Common.Services.Packages.Multiview;
using SimsServiceHost.Common.Services.Packages.PartnerHrpClient;
using SimsServiceHost.Common.Services.Packages.TeacherApp;
using SimsServiceHost.Common.Utilities;
using SimsServiceHost.Common.Utilities.Implementation;

namespace SimsServiceHost.Common
{
    public static class Bootstrapper
    {
        public static void RegisterDependencies(IUnityContainer container, string dataStoreLocation)
        {
            // The cast makes RegisterInstance infer IConfigurationSettings as its type, so the
            // object is registered under the interface rather than the concrete class.
            container.RegisterInstance(new ConfigurationSettings { DataStoreLocation = dataStoreLocation } as IConfigurationSettings);

            // Mappings given no lifetime manager are transient, so each resolve builds a new
            // instance.
            container.RegisterType<ISubServiceManager, SubServiceManagerClient>();
            container.RegisterType<IResourceDownloader, ResourceDownloader>();
            container.RegisterType<ITaskFactory, TaskFactoryWrapper>();
            container.RegisterType<IAgoraFmsConfigurationService, AgoraFmsConfigurationService>();
            container.RegisterType<ITeacherAppServicesConfigurationService, TeacherAppServicesConfigurationService>();
            container.RegisterType<IHrpClientConfigurationService, HrpClientConfigurationService>();
            container.RegisterType<ISchoolService, SchoolService>();
            container.RegisterType<IMultiviewConfigurationService, MultiviewConfigurationService>();
            // The container-controlled lifetime keeps one installer per container, shared by every
            // consumer that resolves it.
            container.RegisterType<IDexPackageAutoInstaller, DexPackageAutoInstaller>(new ContainerControlledLifetimeManager());
        }
    }
}
