/*
 * Maps IWebServer to CassiniWebAdapter in the Unity container, so resolving the interface builds
 * the adapter.
 */
using Unity;

namespace SimsServiceHost.CassiniWebAdapter
{
    public static class Bootstrapper
    {
        public static void RegisterDependencies( IUnityContainer unityContainer )
        {
            unityContainer.RegisterType<IWebServer, CassiniWebAdapter>();
        }
    }
}
