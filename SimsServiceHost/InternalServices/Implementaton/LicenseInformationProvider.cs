/*
 * Answers licence questions against a school's SIMS database by opening a SqlConnection for the
 * call and asking ISimsDataProvider two things: whether a package is licensed, and what the
 * database version is. GetLicenseType is the shared classifier: not licensed, licensed within the
 * service's minimum and maximum SIMS version, or licensed outside them. The two per-installation
 * methods let connection and query exceptions reach the caller. GetLicensedServicesForSchool
 * instead catches them and reports a failed connection status.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using CuttingEdge.Conditions;
using SimsService.Shared.Implementation;
using SimsService.Shared.SDK;
using SimsServiceHost.Common.Services.Model;
using SimsServiceHost.Enums;

namespace SimsServiceHost.InternalServices.Implementaton
{
    /// <summary>
    /// Reads from a school's SIMS database which packages it licenses, and checks its SIMS version against a package's window.
    /// </summary>
    internal class LicenseInformationProvider : ILicenseInformationProvider
    {
        private readonly IConnectionStringFactory _connectionStringFactory;
        private readonly ISimsDataProvider _simsDataProvider;
        private readonly ILogger _logger;

        public LicenseInformationProvider(IConnectionStringFactory connectionStringFactory, ISimsDataProvider simsDataProvider, ILogger logger)
        {
            Condition.Requires(connectionStringFactory, "connectionStringFactory").IsNotNull();
            Condition.Requires(simsDataProvider, "simsDataProvider").IsNotNull();
            Condition.Requires(logger, "logger").IsNotNull();

            _connectionStringFactory = connectionStringFactory;
            _simsDataProvider = simsDataProvider;
            _logger = logger;
        }

        public LicenseType GetLicenseTypeForSchool(SimsInstallation simsInstallation, SubService service)
        {
            using (var connection = new SqlConnection(_connectionStringFactory.GetConnectionString(simsInstallation)))
            {
                connection.Open();
                return GetLicenseType(connection, service);
            }
        }

        public SimsAvailablePackagesAndSchemaVersion GetLicensedPackagesForSchool(SimsInstallation simsInstallation)
        {
            using (var connection = new SqlConnection(_connectionStringFactory.GetConnectionString(simsInstallation)))
            {
                connection.Open();
                // The package names and the version are read over the one open connection, and
                // ToList materialises the names while it is still open.
                return new SimsAvailablePackagesAndSchemaVersion(_simsDataProvider.GetLicensedPackages(connection).ToList(), _simsDataProvider.GetVersion(connection));
            }
        }

        public SubServiceWithConnectionStatus GetLicensedServicesForSchool(School getschoolInfo, IEnumerable<SubService> installedServices)
        {
            var compatible = new List<SubService>();
            var incompatible = new List<SubService>();
            // A null school yields a not-connected status with empty lists, without touching any
            // database.
            if (getschoolInfo == null)
            {
                return new SubServiceWithConnectionStatus(false, compatible, incompatible);
            }

            try
            {
                // The third argument is true when Username is null or empty; otherwise the stored
                // username and password are what the factory works with.
                var connectionString = _connectionStringFactory.GetConnectionString(getschoolInfo.ServerName, getschoolInfo.DatabaseName,
                    string.IsNullOrEmpty(getschoolInfo.Username), getschoolInfo.Username, getschoolInfo.Password);
                using (var connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    foreach (var service in installedServices)
                    {
                        // NotLicensed services fall into neither list, so they simply drop out of
                        // the result.
                        switch (GetLicenseType(connection, service))
                        {
                            case LicenseType.LicensedWithCorrectSimsVersion:
                                compatible.Add(service);
                                break;
                            case LicenseType.LicensedWithIncorrectSimsVersion:
                                incompatible.Add(service);
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, even part way through the loop, discards the partial results: both
                // lists come back empty and the status is false.
                _logger.Error(string.Format("School '{0}' - reading its licensed services failed", getschoolInfo.SchoolName), ex);
                return new SubServiceWithConnectionStatus(false, new List<SubService>(), new List<SubService>());
            }

            return new SubServiceWithConnectionStatus(true, compatible, incompatible);
        }

        private LicenseType GetLicenseType(SqlConnection connection, SubService service)
        {
            if (!_simsDataProvider.IsPackageLicensed(connection, service.FullyQualifiedName))
            {
                return LicenseType.NotLicensed;
            }

            // The version is queried again for every licensed service checked, so each costs a
            // further round trip.
            var version = _simsDataProvider.GetVersion(connection);
            // ReferenceEquals tests for null without invoking any == overload on the version type.
            // A null bound means no limit on that side, and both bounds are inclusive. A database
            // version equal to the maximum still counts as correct; one above it counts as
            // incorrect.
            var aboveMinimum = ReferenceEquals(service.MinimumSimsVersion, null) || version.CompareTo(service.MinimumSimsVersion) >= 0;
            var belowMaximum = ReferenceEquals(service.MaximumSimsVersion, null) || version.CompareTo(service.MaximumSimsVersion) <= 0;
            return aboveMinimum && belowMaximum ? LicenseType.LicensedWithCorrectSimsVersion : LicenseType.LicensedWithIncorrectSimsVersion;
        }
    }
}
