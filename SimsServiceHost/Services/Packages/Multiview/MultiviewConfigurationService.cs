/*
 * Reads and writes the Multiview connection settings stored for a school as an additional setting
 * on its SIMS installation. Schools are looked up only among installations licensed for the hosted
 * service named by CsrAgentServicePackageFqn. Reading parses the stored XML and hands it to the
 * setting serialiser. Writing fills in a missing school identifier from the school's database,
 * serialises the settings and passes them to the additional settings writer.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Linq;
using CuttingEdge.Conditions;
using SimsServiceHost.Common.Models;
using SimsServiceHost.Common.Services.Model.Packages.Multiview;
using SimsServiceHost.Common.Services.Packages.Multiview;
using SimsServiceHost.InternalServices;

namespace SimsServiceHost.Services.Packages.Multiview
{
    internal class MultiviewConfigurationService : IMultiviewConfigurationService
    {
        /// <summary>
        /// Fully qualified name of the hosted service whose license decides which schools are
        /// visible here; it is also the package ReloadPackage restarts.
        /// </summary>
        private const string CsrAgentServicePackageFqn = "britevik.multiview.agent.service";
        private readonly ILicenseService _licenseService;
        private readonly ISimsInstallationSettingsService _simsInstallationSettingsService;
        private readonly IMultiviewSettingSerialiser _multiviewSettingSerialiser;
        private readonly IHostedSimsAdditionalSettingsWriter _hostedSimsAdditionalSettingsWriter;
        private readonly IHost _host;
        private readonly IConnectionStringFactory _connectionStringFactory;

        public MultiviewConfigurationService(ILicenseService licenseService, ISimsInstallationSettingsService simsInstallationSettingsService,
            IHostedSimsAdditionalSettingsWriter hostedSimsAdditionalSettingsWriter, IMultiviewSettingSerialiser sims8SettingSerialiser, IHost host, IConnectionStringFactory connectionStringFactory)
        {
            Condition.Requires(licenseService, "licenseService").IsNotNull();
            Condition.Requires(simsInstallationSettingsService, "simsInstallationSettingsService").IsNotNull();
            Condition.Requires(hostedSimsAdditionalSettingsWriter, "hostedSimsAdditionalSettingsWriter").IsNotNull();
            Condition.Requires(hostedSimsAdditionalSettingsWriter, "hostedSimsAdditionalSettingsWriter").IsNotNull();
            Condition.Requires(host, "host").IsNotNull();

            _licenseService = licenseService;
            _simsInstallationSettingsService = simsInstallationSettingsService;
            _multiviewSettingSerialiser = sims8SettingSerialiser;
            _hostedSimsAdditionalSettingsWriter = hostedSimsAdditionalSettingsWriter;
            _host = host;
            _connectionStringFactory = connectionStringFactory;
        }
        
        /// <summary>
        /// Returns null when the school is not licensed for the service or has no Multiview
        /// setting; Guid.Empty throws.
        /// </summary>
        public SIMS8Connection GetSims8Configuration(Guid schoolId)
        {
            Condition.Requires(schoolId).IsNotEqualTo(Guid.Empty);

            var installation = GetInstallationForSchool(schoolId);

            if (installation == null)
            {
                return null;
            }

            return GetConnectionSettingsFromInstallation(installation);
        }

        /// <summary>
        /// The school identifier is looked up only when the caller left it empty. The lookup writes
        /// it into the passed object, so the caller sees the change. No errors are collected here,
        /// so the result is always an empty ValidationResult.
        /// </summary>
        public ValidationResult SetSims8Configuration(Guid schoolId, SIMS8Connection database)
        {
            Condition.Requires(schoolId).IsNotEqualTo(Guid.Empty);
            Condition.Requires(database, "database").IsNotNull();

            if (string.IsNullOrEmpty(database.SchoolIdentifier))
            {
                SetSchoolIdentifier(schoolId, database);
            }

            var serialisedData = _multiviewSettingSerialiser.Serialise(database);
            _hostedSimsAdditionalSettingsWriter.SetAdditionalSetting(schoolId, serialisedData);

            return new ValidationResult(Enumerable.Empty<ValidationError>());
        }

        /// <summary>
        /// Whether saving is possible depends only on whether the writer's settings file exists.
        /// </summary>
        public bool CanSaveConfiguration()
        {
            return _hostedSimsAdditionalSettingsWriter.DoesSettingsFileExist();
        }

        /// <summary>
        /// The package is stopped before it is unloaded, and loaded before it is started again.
        /// </summary>
        private void ReloadPackage()
        {
            _host.Stop(CsrAgentServicePackageFqn);
            _host.Unload(CsrAgentServicePackageFqn);
            _host.Load(CsrAgentServicePackageFqn);
            _host.Start(CsrAgentServicePackageFqn);
        }

        /// <summary>
        /// SingleOrDefault gives null for a school that is unlicensed or absent, and throws if two
        /// licensed installations share the uid.
        /// </summary>
        private SimsService.Shared.Implementation.SimsInstallation GetInstallationForSchool(Guid schoolId)
        {
            return GetLicensedinstallations().SingleOrDefault(x => x.Uid.Equals(schoolId));
        }

        /// <summary>
        /// Single throws when the Multiview agent service is not hosted, so both school lookups in
        /// this class fail in that case.
        /// </summary>
        private SimsService.Shared.Implementation.SimsInstallation[] GetLicensedinstallations()
        {
            var installations = _simsInstallationSettingsService.GetSimsInstallations();
            var service = _host.GetServices().Single(x => x.FullyQualifiedName == CsrAgentServicePackageFqn);

            return _licenseService.GetLicensedInstallations(service, installations).ToArray();
        }

        private SIMS8Connection GetConnectionSettingsFromInstallation(SimsService.Shared.Implementation.SimsInstallation installation)
        {
            if (installation == null)
            {
                return null;
            }

            // The setting is keyed by the serialiser's AdditionalSettings name; without that key
            // there is nothing to parse, and null is returned.
            if (installation.AdditionalSettings.Any(x => x.Key.Equals(MultiviewSettingSerialiser.AdditionalSettings)).Equals(false))
            {
                return null;
            }

            // XElement.Parse throws on malformed XML, and Deserialise throws
            // SerializationException when required elements are missing. Neither exception is
            // caught here.
            var parsedSettingData = XElement.Parse(installation.AdditionalSettings[MultiviewSettingSerialiser.AdditionalSettings]);
            return _multiviewSettingSerialiser.Deserialise(parsedSettingData);
        }

        /// <summary>
        /// Calls the sims.tpa_pix_get_school_identifier stored procedure on the school's own
        /// database and copies its scalar result as a string.
        /// </summary>
        private void SetSchoolIdentifier(Guid schoolId, SIMS8Connection database)
        {
            using (var connection = new SqlConnection(
                _connectionStringFactory.GetConnectionString(GetInstallationForSchool(schoolId))))
            {
                connection.Open();

                using (var command = new SqlCommand("sims.tpa_pix_get_school_identifier")
                              {
                                  CommandType = CommandType.StoredProcedure,
                                  Connection = connection
                              })
                {
                    var result = command.ExecuteScalar();

                    // ExecuteScalar gives null when there are no rows and DBNull for a NULL value;
                    // both leave SchoolIdentifier unchanged.
                    if (result != null && result != DBNull.Value)
                    {
                        database.SchoolIdentifier = result.ToString();
                    }
                }
            }
        }
    }
}
