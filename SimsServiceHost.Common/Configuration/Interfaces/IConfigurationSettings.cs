/*
 * Exposes configuration values to the rest of the host through named properties, a string indexer
 * and typed getters keyed by name. DataStoreLocation is the only member that can also be set.
 */
namespace SimsServiceHost.Common.Configuration.Interfaces
{
    public  interface IConfigurationSettings
    {
        string PortConfigPath { get; }
        string DataStoreLocation { get; set; }
        string WebConfigurationInterfacePort { get;  }
        string MessageHubName { get; }
        string this[string key] { get; }

        int GetInteger(string key);

        bool GetBool(string key);

        string GetConnectionString(string key);

        int GetConnectionTimeout();

        int GetTaskTimeout();

        int GetPackagesJsonCacheInterval();

        bool GetWebInterfaceExternal();
    }
}
