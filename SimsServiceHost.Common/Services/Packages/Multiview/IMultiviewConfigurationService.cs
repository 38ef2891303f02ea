/*
 * WCF contract that reads and stores one connection configuration per school, keyed by school
 * Guid, plus a parameterless check of whether saving is allowed.
 */
using System;
using System.ServiceModel;
using SimsServiceHost.Common.Models;
using Model = SimsServiceHost.Common.Services.Model;

namespace SimsServiceHost.Common.Services.Packages.Multiview
{
    [ServiceContract]
    public interface IMultiviewConfigurationService
    {
        [OperationContract]
        Model.Packages.Multiview.SIMS8Connection GetSims8Configuration(Guid schoolId);

        [OperationContract]
        ValidationResult SetSims8Configuration(Guid schoolId, Model.Packages.Multiview.SIMS8Connection database);

        [OperationContract]
        bool CanSaveConfiguration();
    }
}
