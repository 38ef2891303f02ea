/*
 * Runs fixed SQL queries over a connection the caller has already opened: the database version,
 * whether one package name is licensed, and all licensed package names. GetRegisteredSchoolName
 * differs: it opens and disposes its own connection from a connection string.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Version = SimsServiceHost.Common.Version;

namespace SimsServiceHost.InternalServices.Implementaton
{
    /// <summary>
    /// Provider of licensing information from the Sims database.
    /// </summary>
    internal class SimsDataProvider : ISimsDataProvider
    {
        private const string VersionQuery = "SELECT TOP 1 version FROM sims.db_version";
        private const string LicensedPackagesQuery = "SELECT package_name FROM sims.db_licensed_package";
        private const string PackageLicensedQuery = "SELECT COUNT(*) FROM sims.db_licensed_package WHERE package_name = @packageName";

        public Version GetVersion(SqlConnection connection)
        {
            using (var command = new SqlCommand(VersionQuery, connection))
            {
                // ExecuteScalar yields the first column of the first row, which is converted to a
                // string and parsed into the version type.
                return Version.Parse(Convert.ToString(command.ExecuteScalar()));
            }
        }

        public bool IsPackageLicensed(SqlConnection connection, string packageName)
        {
            using (var command = new SqlCommand(PackageLicensedQuery, connection))
            {
                // The name travels as a SQL parameter, not concatenated text. Any count above zero
                // means licensed, so duplicate rows still give true.
                command.Parameters.AddWithValue("@packageName", packageName);
                return Convert.ToInt32(command.ExecuteScalar()) > 0;
            }
        }

        public IEnumerable<string> GetLicensedPackages(SqlConnection connection)
        {
            var packages = new List<string>();
            using (var command = new SqlCommand(LicensedPackagesQuery, connection))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // All rows are copied into a list before the reader closes, so the result
                    // stays usable after the connection is disposed.
                    packages.Add(reader.GetString(0));
                }
            }

            return packages;
        }

        public string GetRegisteredSchoolName(string connectionString)
        {
            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand(Domain.Data.SimsSettings.RegisteredSchoolNameQuery, connection))
            {
                // The connection and command are both disposed on return or on an exception.
                connection.Open();
                return Convert.ToString(command.ExecuteScalar());
            }
        }
    }
}
