/*
 * WCF contract that stores and returns one activation key string per school, where the setter
 * returns a ValidationResult.
 */
using System;
using System.ServiceModel;
using SimsServiceHost.Common.Models;

namespace SimsServiceHost.Common.Services.Packages.TeacherApp
{
    [ServiceContract]
    public interface ITeacherAppServicesConfigurationService
    {
        [OperationContract]
        ValidationResult SetActivationKey(Guid schoolId, string activationKey);

        [OperationContract]
        string GetActivationKey(Guid schoolId);
    }
}
