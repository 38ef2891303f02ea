using System.Collections.Generic;
using System.Data.SqlClient;
using SimsServiceHost.Common;

namespace SimsServiceHost.InternalServices
{
    /// <summary>
    ///     Provider of licensing information from the Sims database
    /// </summary>
    internal interface ISimsDataProvider
    {
        /// <summary>
        ///     Gets the version of the database to which we are connecting.
        /// </summary>
        /// <param name="connection">The connection to use.</param>
        /// <returns>The sims version for the given connection.</returns>
        Version GetVersion(SqlConnection connection);

        /// <summary>
        ///     Determines whether the sims database is set up to use the supplied package.
        /// </summary>
        /// <param name="connection">The connection to use.</param>
        /// <param name="packageName">The package to check against the licensed packages</param>
        /// <returns>
        ///     <c>true</c> if the specified package name is a licensed package; otherwise, <c>false</c>.
        /// </returns>
        bool IsPackageLicensed(SqlConnection connection, string packageName);

        /// <summary>
        ///     Gets the licensed packages.
        /// </summary>
        /// <param name="connection">The connection to use.</param>
        /// <returns>The currently licensed packages.</returns>
        IEnumerable<string> GetLicensedPackages(SqlConnection connection);

        /// <summary>
        /// Gets the school name under registration.
        /// </summary>
        /// <param name="connectionString">The connection string to the database.</param>
        /// <returns>The school name.</returns>
        /// <exception cref="System.ArgumentNullException">connection</exception>
        string GetRegisteredSchoolName(string connectionString);
    }
}
