using System;
using SimsServiceHost.Common.Services.Model.Packages.PartnerHrpClient;

namespace SimsServiceHost.Services.Packages.PartnerHrpClient
{
    internal interface IHrpClientSettingsProvider
    {
        /// <summary>
        /// Writes the setting for the given school, and GetHrpSettings reads that same school's
        /// entry back.
        /// </summary>
        void SetHrpSettings(Guid schoolId, HrpClientSetting hrpClientSetting);

        /// <summary>
        /// Please be aware, if the file or node does not exist a 
        /// default <see cref="HrpClientSetting"/> object will be returned 
        /// </summary>
        /// <param name="schoolId"></param>
        /// <returns></returns>
        HrpClientSetting GetHrpSettings(Guid schoolId);
    }
}
