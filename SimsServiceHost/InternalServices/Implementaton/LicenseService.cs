/*
 * Filters installations down to those where the given service is licensed and the database's SIMS
 * version falls inside the service's window. Each installation is checked independently.
 */
using System;
using System.Collections.Generic;
using CuttingEdge.Conditions;
using SimsService.Shared.Implementation;
using SimsService.Shared.SDK;
using SimsServiceHost.Common.Services.Model;
using SimsServiceHost.Enums;

namespace SimsServiceHost.InternalServices.Implementaton
{
    /// <summary>
    /// Which schools may run a package: those whose SIMS database licenses it, within its SIMS version window.
    /// </summary>
    internal class LicenseService : ILicenseService
    {
        private readonly ILicenseInformationProvider _licenseInformationProvider;
        private readonly ILogger _logger;

        public LicenseService(ILicenseInformationProvider licenseInformationProvider, ILogger logger)
        {
            Condition.Requires(licenseInformationProvider, "licenseInformationProvider").IsNotNull();
            Condition.Requires(logger, "logger").IsNotNull();

            _licenseInformationProvider = licenseInformationProvider;
            _logger = logger;
        }

        public IEnumerable<SimsInstallation> GetLicensedInstallations(SubService service, IEnumerable<SimsInstallation> simsInstallations)
        {
            var licensed = new List<SimsInstallation>();
            foreach (var simsInstallation in simsInstallations)
            {
                // Each installation gets its own try, so one unreachable or failing database is
                // logged and skipped rather than aborting the whole check. That installation is
                // simply left out of the result.
                try
                {
                    // LicensedWithIncorrectSimsVersion and NotLicensed both exclude the
                    // installation; only an in-window licence qualifies.
                    if (_licenseInformationProvider.GetLicenseTypeForSchool(simsInstallation, service) == LicenseType.LicensedWithCorrectSimsVersion)
                    {
                        licensed.Add(simsInstallation);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("School '{0}' - checking the licence of {1} failed", simsInstallation.SchoolName, service.FullyQualifiedName), ex);
                }
            }

            return licensed;
        }
    }
}
