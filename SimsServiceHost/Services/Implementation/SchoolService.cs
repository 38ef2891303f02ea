/*
 * Exposes the school (SIMS installation) records held by the installation settings service, lets
 * callers add, change or delete them through the school writer, and matches them against hosted
 * services through the license service and license information provider. Most public methods wrap
 * their work in LogErrors, which logs a per-operation message and then rethrows. The database
 * checks build a connection string from the factory, open a SqlConnection and ask SQL Server
 * whether the account holds the expected roles. GrantPermission uses an admin connection to create
 * the login, database user and role membership for a service account.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using CuttingEdge.Conditions;
using SimsService.Shared.Implementation;
using SimsService.Shared.SDK;
using SimsServiceHost.Common.Configuration.Interfaces;
using SimsServiceHost.Common.Models;
using SimsServiceHost.Common.Services;
using SimsServiceHost.Common.Services.Model;
using SimsServiceHost.Domain.Helpers;
using SimsServiceHost.InternalServices;

namespace SimsServiceHost.Services.Implementation
{
    internal class SchoolService : ISchoolService
    {
        /// <summary>
        /// Collaborators set once in the constructor and only read afterwards.
        /// </summary>
        private readonly ISimsInstallationSettingsService _simsInstallationSettingsService;
        private readonly ILicenseInformationProvider _licenseInformationProvider;
        private readonly IHost _host;
        private readonly IConnectionStringFactory _connectionStringFactory;
        private readonly ILogger _logger;
        private readonly IConfigurationSettings _configurationSettings;
        private readonly ILicenseService _licenseService;
        private readonly ISchoolWriter _schoolWriter;

        /// <summary>
        /// Messages passed to LogErrors, one per operation, so a logged exception names the
        /// operation that failed. DoesSchoolConnectValidation is used by CheckDatabaseConnection,
        /// and ErrorGrantingPermission is returned to the caller rather than logged.
        /// </summary>
        private const string DoesSchoolConnectValidation = @"There was an error checking if school is connecting properly.";
        private const string GetSingleSchoolValidation = @"There was an error getting information related to school.";
        private const string GetServicesForSchoolValidation = @"There was an error getting services for a school.";
        private const string GetSchoolsForServiceValidation = @"There was an error getting schools for a service.";
        private const string DeleteSchoolValidation = @"There was an error deleting a school.";
        private const string SetSchoolValidation = @"There was an error setting a school.";
        private const string GetSchoolsValidation = @"There was an error getting the list of schools from the settings.xml.";
        private const string ErrorGrantingPermission = @"Error granting permission.";

        public SchoolService(ISimsInstallationSettingsService simsInstallationSettingsService, ILicenseService licenseService, ISchoolWriter schoolWriter, ILicenseInformationProvider licenseInformationProvider, IHost host, IConnectionStringFactory connectionStringFactory, ILogger logger, IConfigurationSettings configurationSettings)
        {
            // Each check throws an ArgumentNullException naming the parameter before any field is
            // set.
            Condition.Requires(simsInstallationSettingsService, "simsInstallationSettingsService").IsNotNull();
            Condition.Requires(licenseService, "licenseService").IsNotNull();
            Condition.Requires(schoolWriter, "schoolWriter").IsNotNull();
            Condition.Requires(licenseInformationProvider, "licenseInformationProvider").IsNotNull();
            Condition.Requires(host, "host").IsNotNull();
            Condition.Requires(connectionStringFactory, "connectionStringFactory").IsNotNull();

            _simsInstallationSettingsService = simsInstallationSettingsService;
            _licenseService = licenseService;
            _schoolWriter = schoolWriter;
            _licenseInformationProvider = licenseInformationProvider;
            _host = host;
            _connectionStringFactory = connectionStringFactory;
            _logger = logger;
            _configurationSettings = configurationSettings;
        }

        /// <summary>
        /// Maps each installation to a School, with the last two constructor arguments null. Select
        /// is deferred, so LogErrors covers the call to GetSimsInstallations, but the projection
        /// itself runs when the caller enumerates the result.
        /// </summary>
        public IEnumerable<School> GetSchools()
        {
            return LogErrors<IEnumerable<School>>(
                () => _simsInstallationSettingsService.GetSimsInstallations().Select(x => new School(x.Uid, x.SchoolName, x.Server, x.Database, x.SqlUsername, x.SqlPassword, null, null)),
                GetSchoolsValidation);
        }

        /// <summary>
        /// The null check sits inside the delegate, so a null school is logged with
        /// SetSchoolValidation before the exception reaches the caller. The writer's
        /// ValidationResult is returned unchanged.
        /// </summary>
        public ValidationResult SetSchool(School school)
        {
            return LogErrors<ValidationResult>(() =>
            {
                Condition.Requires(school, "school").IsNotNull();

                return _schoolWriter.SetSchool(school);
            }, SetSchoolValidation);
        }

        /// <summary>
        /// Guid.Empty is rejected and logged. Any other uid goes to the writer, whose result
        /// decides what happens for an unknown school.
        /// </summary>
        public ValidationResult DeleteSchool(Guid uid)
        {
            return LogErrors<ValidationResult>(() =>
            {
                Condition.Requires(uid, "uid").IsNotEqualTo(Guid.Empty);

                return _schoolWriter.DeleteSchool(uid);
            }, DeleteSchoolValidation);
        }

        /// <summary>
        /// Finds the hosted service whose fully qualified name matches exactly, then keeps only the
        /// installations licensed for it. Single throws when no service or more than one matches,
        /// and that exception is logged and rethrown.
        /// </summary>
        public IEnumerable<School> GetSchoolsForService(string fullyQualifiedName)
        {
            return LogErrors<IEnumerable<School>>(() =>
            {
                Condition.Requires(fullyQualifiedName, "fullyQualifiedName").IsNotNullOrEmpty();

                var installations = _simsInstallationSettingsService.GetSimsInstallations();
                var service = _host.GetServices().Single(x => x.FullyQualifiedName == fullyQualifiedName);

                var licensedInstallations = _licenseService.GetLicensedInstallations(service, installations);

                // ToArray materialises the licensed installations inside the try, but the Select
                // into School objects is still deferred to the caller.
                return licensedInstallations.ToArray().Select(x => new School(x.Uid, x.SchoolName, x.Server, x.Database, x.SqlUsername, x.SqlPassword, null, null));
            }, GetSchoolsForServiceValidation);
        }

        /// <summary>
        /// Combines GetSingleSchool with every hosted service and lets the license information
        /// provider decide which are licensed for the school. For an unknown uid GetSingleSchool
        /// returns null, and that null is passed on as the school.
        /// </summary>
        public SubServiceWithConnectionStatus GetServicesForSchool(Guid uid)
        {
            return LogErrors<SubServiceWithConnectionStatus>(() =>
            {
                Condition.Requires(uid, "uid").IsNotEqualTo(Guid.Empty);

                var school = GetSingleSchool(uid);
                var services = _host.GetServices();
                return _licenseInformationProvider.GetLicensedServicesForSchool(school, services);
            }, GetServicesForSchoolValidation);
        }

        /// <summary>
        /// Rebuilds the full school list and returns the first school with a matching uid, or null
        /// when none matches. When called from GetServicesForSchool this adds a second LogErrors
        /// layer, so one failure is logged twice.
        /// </summary>
        public School GetSingleSchool(Guid uid)
        {
            return LogErrors<School>(() =>
            {
                Condition.Requires(uid, "uid").IsNotEqualTo(Guid.Empty);

                return _simsInstallationSettingsService.GetSimsInstallations().Select(x => new School(x.Uid,
                            x.SchoolName,
                            x.Server,
                            x.Database,
                            x.SqlUsername, 
                            x.SqlPassword,
                            null, null)).FirstOrDefault(x => x.Uid == uid);
            }, GetSingleSchoolValidation);
        }

        /// <summary>
        /// Passes straight through to the installation settings service, with no uid check and no
        /// LogErrors wrapping.
        /// </summary>
        public DatabaseUpdateSettings GetDatabaseUpdateSettings(Guid uid)
        {
            return _simsInstallationSettingsService.GetDatabaseUpdateSettings(uid);
        }

        /// <summary>
        /// Returns false without touching SQL Server when no installation has the uid; Guid.Empty
        /// throws instead.
        /// </summary>
        public bool DoesSchoolConnect(Guid uid)
        {
            Condition.Requires(uid, "uid").IsNotEqualTo(Guid.Empty);

            var installation = _simsInstallationSettingsService
                .GetSimsInstallations()
                .FirstOrDefault(x => x.Uid == uid);

            if (installation == null)
            {
                return false;
            }

            // A null or empty SqlUsername selects Windows authentication, and
            // ServiceHelper.ServiceAccount becomes the name checked in the fallback query. For
            // example, SqlUsername "" gives integratedSecurity true, while "abc" gives false with
            // username "abc".
            var integratedSecurity = string.IsNullOrEmpty(installation.SqlUsername);
            var username = integratedSecurity ? ServiceHelper.ServiceAccount : installation.SqlUsername;

            return CheckDatabaseConnection(installation.Server, installation.Database, integratedSecurity, username, installation.SqlPassword);
        }

        /// <summary>
        /// Returns true when the credentials open the database and either the connection's user
        /// belongs to one of the two roles checked by CheckRole or the fallback query matches
        /// username. Any failure to connect or query is logged and gives false. Because the inner
        /// catch takes every exception, LogErrors only sees exceptions thrown while building the
        /// connection string.
        /// </summary>
        public bool CheckDatabaseConnection(string serverName, string databaseName, bool isWindowsAuthentication, string username, string password)
        {
            return LogErrors<bool>(() =>
            {
                var connectionString = _connectionStringFactory.GetConnectionString(serverName, databaseName, isWindowsAuthentication, username, password);

                try
                {
                    using (var sqlConnection = new SqlConnection(connectionString))
                    {
                        sqlConnection.Open();

                        // The short-circuit || skips the second role query when the first already
                        // succeeds.
                        if (CheckRole(sqlConnection, "sims_services_manager") ||
                            CheckRole(sqlConnection, "sims_external_services_role"))
                        {
                            return true;
                        }

                        // Fallback for a connection user in neither role. The query looks up the
                        // login named @accountName and yields bit 1 when it is joined to a
                        // database principal named sims_services_manager or when the login has the
                        // sysadmin flag, otherwise 0.
                        using (var sqlCommand =
                            new SqlCommand(
                                @"declare @role nvarchar(64)
                                                 set @role = N'sims_services_manager'            

                                                 SELECT CASE WHEN EXISTS (SELECT *  from  sys.database_principals p
                                                                                    JOIN sys.syslogins s                                                                                                                                                                    
                                                                                    ON s.sid = p.sid
                                                                                    FULL JOIN sys.database_role_members rm
                                                                                    on p.principal_id= rm.role_principal_id
                                                                                    FULL JOIN sys.database_principals m
                                                 ON rm.member_principal_id = m.principal_id 
                                                 WHERE (s.name = @accountName and p.name =  @role) or (s.name = @accountName and s.sysadmin = 1))THEN CAST(1 AS BIT) ELSE CAST(0 AS BIT) END",
                                sqlConnection))
                        {
                            // The account name is sent as a typed NVarChar parameter rather than
                            // spliced into the SQL text.
                            sqlCommand.Parameters.AddWithValue("@accountName", username).SqlDbType = SqlDbType.NVarChar;

                            using (var reader = sqlCommand.ExecuteReader())
                            {                            
                                // A SELECT CASE with no FROM always yields exactly one row, so
                                // Read is called once without checking its result.
                                reader.Read();
                                return reader.GetBoolean(0);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Logs and reports false, so a refused login and a missing role both come back
                    // as false.
                    _logger.Error(exception.Message,exception);
                    return false;
                }
                
            }, DoesSchoolConnectValidation);
        }

        public ValidationResult GrantPermission(string serverName, string databaseName, bool isWindowsAuthentication, string adminUserName, string adminPassword, string serviceAccount)
        {
            // Stays empty on success, so an empty ValidationResult means the whole batch ran.
            var validationErrors = new List<ValidationError>();

            try
            {
                var connectionString = _connectionStringFactory.GetConnectionString(serverName, databaseName, isWindowsAuthentication, adminUserName, adminPassword);

                using (var sqlConnection = new SqlConnection(connectionString))
                {
                    sqlConnection.Open();
                    using (var sqlCommand =
                        new SqlCommand(
                            @"declare @role nvarchar(64)
	                                         set @role = N'sims_services_manager'

	                                         if (SELECT count (*) from master..syslogins where NAME = @accountName) = 0
	                                         BEGIN
                                                 EXEC sp_grantlogin @accountName;
	                                         End

	                                         IF (SELECT count (*) FROM SYSUSERS WHERE NAME = @accountName) = 0
	                                         BEGIN	
                                                 EXEC sp_grantdbaccess @accountName; 
	                                         End

	                                         IF IS_ROLEMEMBER ( @role ) = 0
	                                         BEGIN
                                                 EXEC sp_addrolemember @role, @accountName;
	                                         End", sqlConnection))
                    {
                        sqlCommand.Parameters.AddWithValue("@accountName", serviceAccount).SqlDbType = SqlDbType.NVarChar;
                        sqlCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception exception)
            {                
                // Any failure, whether connecting or running the batch, becomes the single generic
                // ErrorGrantingPermission entry; the exception message goes only to the log.
                validationErrors.Add(new ValidationError(ErrorGrantingPermission));
                _logger.Error(string.Format("Error granting permission {0}", exception.Message));                
            }
            return new ValidationResult(validationErrors);
        }
        
        /// <summary>
        /// Runs IS_ROLEMEMBER for the connection's own user. SQL Server returns 1 for a member, 0
        /// for a non-member and NULL when the role does not exist. The as int? cast turns NULL into
        /// null, so only 1 gives true.
        /// </summary>
        private bool CheckRole(SqlConnection connection, string roleName)
        {
            using (var sqlCommand = new SqlCommand("select IS_ROLEMEMBER ( @roleName )", connection))
            {                
                sqlCommand.Parameters.AddWithValue("@roleName", roleName).SqlDbType = SqlDbType.NVarChar;

                using (var reader = sqlCommand.ExecuteReader())
                {
                    reader.Read();
                    if ((reader[0] as int?) == 1)
                    {
                        return true;
                    }
                }
            }
            
            return false;
        }

        private int ConnectionStringTimeout()
        {
            return _configurationSettings.GetConnectionTimeout();
        }

        /// <summary>
        /// Runs the delegate and, on any exception, logs it with the operation's message. The bare
        /// throw keeps the original stack trace, so callers still see the failure.
        /// </summary>
        private T LogErrors<T>(Func<T> function, string messageValidation )
        {
            try
            {
                return function();
            }
            catch (Exception exception)
            {
                _logger.Error(messageValidation, exception);
                throw;
            }
        }
    }
}
