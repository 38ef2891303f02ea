/*
 * Answers licensing questions about schools: the LicenseType of one installation for a
 * sub-service, the packages and schema version licensed to an installation, and which installed
 * services a school is licensed for, with connection status.
 */
using SimsService.Shared.Implementation;
using SimsServiceHost.Enums;
using SimsServiceHost.Common.Services.Model;
using System.Collections.Generic;

namespace SimsServiceHost.InternalServices
{
    internal interface ILicenseInformationProvider
    {
        LicenseType GetLicenseTypeForSchool(SimsInstallation simsInstallation, SubService service);

        SimsAvailablePackagesAndSchemaVersion GetLicensedPackagesForSchool(SimsInstallation simsInstallation);

        SubServiceWithConnectionStatus GetLicensedServicesForSchool(School getschoolInfo, IEnumerable<SubService> installedServices);
    }
}
