/*
 * Gets and sets the HRP client settings for a school by calling a remote service through a single
 * proxy. The proxy's address is read once, in the constructor, from the key held in
 * HrpBaseAddress. Each method runs a lambda through the proxy and returns the value it captured,
 * or null if it captured nothing.
 */
using System;
using CuttingEdge.Conditions;
using SimsServiceHost.Common.Configuration.Interfaces;
using SimsServiceHost.Common.Models;
using SimsServiceHost.Common.Services.Model.Packages.PartnerHrpClient;
using SimsServiceHost.Common.Services.Packages.PartnerHrpClient;

namespace SimsServiceHost.Common.Services.Client.Packages.PartnerHrpClient
{
    internal class HrpClientConfigurationService : IHrpClientConfigurationService
    {
        /// <summary>
        /// Configuration key looked up in the constructor; the value must parse as an absolute Uri
        /// or construction throws.
        /// </summary>
        private const string HrpBaseAddress = "partnerHrpClientServiceBaseAddress";
        private readonly ServiceProxy<IHrpClientConfigurationService> _serviceProxy;

        public HrpClientConfigurationService(IConfigurationSettings configurationSettings)
        {
            configurationSettings.Requires("configurationSettings").IsNotNull();
            var serviceAddress = configurationSettings[HrpBaseAddress];
            _serviceProxy = new ServiceProxy<IHrpClientConfigurationService>(new Uri(serviceAddress));
        }

        /// <summary>
        /// Explicit implementation, so this is reachable only through an
        /// IHrpClientConfigurationService reference.
        /// </summary>
        HrpClientSetting IHrpClientConfigurationService.GetHrpClientSettings(Guid schoolId)
        {
            HrpClientSetting hrpClientSetting = null;
            Action<IHrpClientConfigurationService> action = x => hrpClientSetting = x.GetHrpClientSettings(schoolId);
            _serviceProxy.Execute(action);
            return hrpClientSetting;
        }

        /// <summary>
        /// The settings object is passed on as given; any validation outcome comes back in the
        /// remote ValidationResult.
        /// </summary>
        ValidationResult IHrpClientConfigurationService.SetHrpClientSettings(Guid schoolId, HrpClientSetting hrpClientSetting)
        {
            ValidationResult validationResult = null;
            Action<IHrpClientConfigurationService> action = x => validationResult = x.SetHrpClientSettings(schoolId, hrpClientSetting);
            _serviceProxy.Execute(action);
            return validationResult;
        }
    }
}
