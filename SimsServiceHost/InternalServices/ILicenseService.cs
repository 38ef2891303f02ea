/*
 * Given a sub-service and candidate installations, returns the installations licensed for that
 * sub-service.
 */
namespace SimsServiceHost.InternalServices
{
    using System.Collections.Generic;

    using global::SimsService.Shared.Implementation;
    using Common.Services.Model;

    internal interface ILicenseService
    {
        IEnumerable<SimsInstallation> GetLicensedInstallations(SubService service, IEnumerable<SimsInstallation> simsInstallations);
    }
}
