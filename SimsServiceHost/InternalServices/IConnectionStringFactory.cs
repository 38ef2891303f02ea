/*
 * Builds connection strings from a SimsInstallation, optionally with a connect timeout, from a
 * catalog and data source, or from server, database and either Windows or user-name and password
 * authentication.
 */
using SimsService.Shared.Implementation;

namespace SimsServiceHost.InternalServices
{
    internal interface IConnectionStringFactory
    {
        string GetConnectionString(SimsInstallation simsInstallation);

        string GetConnectionString(SimsInstallation simsInstallation, int connectTimeout);

        string GetConnectionString(string initialCatalog, string dataSource);

        string GetConnectionString(string serverName, string databaseName, bool isWindowsAuthentication, string userName, string password);
    }
}
