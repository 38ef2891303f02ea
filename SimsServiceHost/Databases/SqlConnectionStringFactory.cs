/*
 * Turns a SIMS installation, or explicit server details, into a SqlClient connection string. Every
 * overload ends in Build. Those without a timeout argument take connectionTimeout from
 * configuration.
 */
using System.Data.SqlClient;
using CuttingEdge.Conditions;
using SimsService.Shared.Implementation;
using SimsServiceHost.Common.Configuration.Interfaces;
using SimsServiceHost.InternalServices;

namespace SimsServiceHost.Databases
{
    /// <summary>
    /// Builds the connection strings of the schools' SIMS databases.
    /// </summary>
    internal class SqlConnectionStringFactory : IConnectionStringFactory
    {
        private readonly IConfigurationSettings _configurationSettings;

        public SqlConnectionStringFactory(IConfigurationSettings configurationSettings)
        {
            // A null settings object fails here, at construction, with an argument exception
            // rather than on the first call.
            Condition.Requires(configurationSettings, "configurationSettings").IsNotNull();

            _configurationSettings = configurationSettings;
        }

        public string GetConnectionString(SimsInstallation simsInstallation)
        {
            return GetConnectionString(simsInstallation, _configurationSettings.GetConnectionTimeout());
        }

        public string GetConnectionString(SimsInstallation simsInstallation, int connectTimeout)
        {
            // A null or empty SqlUsername selects Windows authentication, and the stored username
            // and password are then left out.
            var isWindowsAuthentication = string.IsNullOrEmpty(simsInstallation.SqlUsername);
            return Build(simsInstallation.Server, simsInstallation.Database, isWindowsAuthentication, simsInstallation.SqlUsername, simsInstallation.SqlPassword, connectTimeout);
        }

        /// <summary>
        /// Mind the order: initialCatalog comes first here but goes to Build as the database, after
        /// the server. This overload always uses Windows authentication.
        /// </summary>
        public string GetConnectionString(string initialCatalog, string dataSource)
        {
            return Build(dataSource, initialCatalog, true, null, null, _configurationSettings.GetConnectionTimeout());
        }

        public string GetConnectionString(string serverName, string databaseName, bool isWindowsAuthentication, string userName, string password)
        {
            return Build(serverName, databaseName, isWindowsAuthentication, userName, password, _configurationSettings.GetConnectionTimeout());
        }

        private static string Build(string serverName, string databaseName, bool isWindowsAuthentication, string userName, string password, int connectTimeout)
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = serverName,
                InitialCatalog = databaseName,
                IntegratedSecurity = isWindowsAuthentication
            };
            if (!isWindowsAuthentication)
            {
                builder.UserID = userName;
                builder.Password = password;
            }

            // A timeout of zero keeps SqlClient's default, and so does a negative one.
            // GetConnectionTimeout returns zero for a missing or unparsable setting.
            if (connectTimeout > 0)
            {
                builder.ConnectTimeout = connectTimeout;
            }

            // For example, server SRV\SIMS, database SIMS, no username and timeout 30 give a
            // string holding Data Source=SRV\SIMS, Initial Catalog=SIMS, Integrated Security=True
            // and Connect Timeout=30.
            return builder.ConnectionString;
        }
    }
}
