/*
 * WCF contract for reading and saving one client settings object per school, keyed by Guid, where
 * the setter reports problems through a ValidationResult.
 */
using System;
using System.ServiceModel;
using SimsServiceHost.Common.Models;
using Model = SimsServiceHost.Common.Services.Model;

namespace SimsServiceHost.Common.Services.Packages.PartnerHrpClient
{
    [ServiceContract]
    public interface IHrpClientConfigurationService
    {
        [OperationContract]
        Model.Packages.PartnerHrpClient.HrpClientSetting GetHrpClientSettings(Guid schoolId);

        [OperationContract]
        ValidationResult SetHrpClientSettings(Guid schoolId, Model.Packages.PartnerHrpClient.HrpClientSetting hrpClientSetting);
    }
}
