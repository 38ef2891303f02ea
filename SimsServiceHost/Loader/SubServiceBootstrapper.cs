/*
 * Registers in a Unity container the shared implementations that hosted services resolve:
 * certificates, configuration settings, file system paths, crypto and proxy setting.
 */
using Unity;
using SimsService.Shared.SDK;
using SimsServiceHost.Common.Configuration;
using SimsServiceHost.Common.Configuration.Interfaces;
using SimsServiceHost.Common.Crypto;
using SimsServiceHost.Common.FileSystem;
using SimsServiceHost.Common.FileSystem.Interfaces;
using SimsServiceHost.Common.Proxy;
using SimsServiceHost.Loader.Certificates;

namespace SimsServiceHost.Loader
{
    public static class SubServiceBootstrapper
    {
        public static void BootstrapTypeForServices(IUnityContainer unityContainer)
        {
            // Each type is registered without a lifetime manager, so Unity builds a new instance
            // every time it is resolved.
            unityContainer.RegisterType<ICertificateProvider, CertificateProvider>();
            unityContainer.RegisterType<IConfigurationSettings, ConfigurationSettings>();
            unityContainer.RegisterType<IFileSystemProvider, FileSystemProvider>();
            unityContainer.RegisterType<ICryptoProvider, CryptoProvider>();
            unityContainer.RegisterType<IProxySetter, ProxySetter>();
        }
    }
}
