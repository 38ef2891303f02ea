/*
 * WCF contract for managing school entries: it lists, fetches, saves and deletes them by Guid,
 * checks database connectivity and grants database permissions.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using SimsServiceHost.Common.Models;
using SimsServiceHost.Common.Services.Model;

namespace SimsServiceHost.Common.Services
{
    /// <summary>
    /// Every member carries OperationContract, so each one is exposed, and renaming a method
    /// changes its default operation name for existing clients.
    /// </summary>
    [ServiceContract]
    public interface ISchoolService
    {
        [OperationContract]
        SubServiceWithConnectionStatus GetServicesForSchool(Guid uid);

        [OperationContract]
        IEnumerable<School> GetSchools();

        [OperationContract]
        ValidationResult SetSchool(School toSchool);

        [OperationContract]
        ValidationResult DeleteSchool(Guid uid);

        [OperationContract]
        IEnumerable<School> GetSchoolsForService(string fullyQualifiedName);

        [OperationContract]
        School GetSingleSchool(Guid uid);

        [OperationContract]
        bool DoesSchoolConnect(Guid uid);

        /// <summary>
        /// Takes the admin credentials separately from the username being granted, and reports the
        /// outcome as a ValidationResult rather than a bool.
        /// </summary>
        [OperationContract]
        ValidationResult GrantPermission(string serverName, string databaseName, bool windowsAuthentication, string adminUsername, string adminPassword, string username);

        [System.ServiceModel.OperationContract]
        bool CheckDatabaseConnection(string serverName, string databaseName, bool isWindowsAuthentication, string username, string password);

        [OperationContract]
        DatabaseUpdateSettings GetDatabaseUpdateSettings(Guid uid);
    }
}
