/*
 * Stores and reads a school's activation key through a remote service whose address comes from
 * teacherAppClientServiceBaseAddress. Each method runs a lambda through the shared proxy and
 * returns the value it captured.
 */
using System;
using CuttingEdge.Conditions;
using SimsServiceHost.Common.Configuration.Interfaces;
using SimsServiceHost.Common.Models;
using SimsServiceHost.Common.Services.Packages.TeacherApp;

namespace SimsServiceHost.Common.Services.Client.Packages.TeacherApp
{
    internal class TeacherAppServicesConfigurationService : ITeacherAppServicesConfigurationService
    {
        private readonly ServiceProxy<ITeacherAppServicesConfigurationService> _serviceProxy;

        public TeacherAppServicesConfigurationService(IConfigurationSettings configurationSettings)
        {
            configurationSettings.Requires("configurationSettings").IsNotNull();
            var serviceAddress = configurationSettings["teacherAppClientServiceBaseAddress"];
            _serviceProxy = new ServiceProxy<ITeacherAppServicesConfigurationService>(new Uri(serviceAddress));
        }

        /// <summary>
        /// The key string is sent unchanged, and the remote ValidationResult reports whether it was
        /// accepted.
        /// </summary>
        public ValidationResult SetActivationKey(Guid schoolId, string activationKey)
        {
            ValidationResult validationResult = null;
            Action<ITeacherAppServicesConfigurationService> action = x => validationResult = x.SetActivationKey(schoolId, activationKey);
            _serviceProxy.Execute(action);
            return validationResult;
        }

        public string GetActivationKey(Guid schoolId)
        {
            // This local holds the activation key returned by the remote call; it stays null if
            // the action never runs.
            string certificateThumbprint = null;
            Action<ITeacherAppServicesConfigurationService> action = x => certificateThumbprint = x.GetActivationKey(schoolId);
            _serviceProxy.Execute(action);
            return certificateThumbprint;
        }
    }
}
