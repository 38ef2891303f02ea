/*
 * Gets, saves or deletes the teacher app activation key for a school Guid.
 */
using System;

namespace SimsServiceHost.Services.Packages.TeacherAppServices
{
    public interface ITeacherAppConfigurationProvider
    {
        string GetActivationKey(Guid schoolId);

        void SaveActivationKey(Guid schoolId, string activationKey);

        void DeleteActivationKey(Guid schoolId);
    }
}
