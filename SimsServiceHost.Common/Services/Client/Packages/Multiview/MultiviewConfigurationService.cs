/*
 * Reads and writes a school's SIMS8 connection settings, and asks whether configuration can be
 * saved, through a remote service at the configured csrAgentServiceBaseAddress. Each method
 * captures the remote result in a local through a lambda run by the shared proxy.
 */
using System;
using CuttingEdge.Conditions;
using SimsServiceHost.Common.Configuration.Interfaces;
using SimsServiceHost.Common.Models;
using SimsServiceHost.Common.Services.Model.Packages.Multiview;
using SimsServiceHost.Common.Services.Packages.Multiview;

namespace SimsServiceHost.Common.Services.Client.Packages.Multiview
{
    /// <summary>
    /// Members are public implicit implementations, so they can be called directly on the class as
    /// well as through the interface.
    /// </summary>
    internal class MultiviewConfigurationService : IMultiviewConfigurationService
    {
        private readonly ServiceProxy<IMultiviewConfigurationService> _serviceProxy;

        public MultiviewConfigurationService(IConfigurationSettings configurationSettings)
        {
            configurationSettings.Requires("configurationSettings").IsNotNull();
            // The address is read from the csrAgentServiceBaseAddress key rather than a key
            // specific to this package.
            var serviceAddress = configurationSettings["csrAgentServiceBaseAddress"];
            _serviceProxy = new ServiceProxy<IMultiviewConfigurationService>(new Uri(serviceAddress));
        }

        public SIMS8Connection GetSims8Configuration(Guid schoolId)
        {
            SIMS8Connection connection = null;
            Action<IMultiviewConfigurationService> action = x => connection = x.GetSims8Configuration(schoolId);
            _serviceProxy.Execute(action);
            return connection;
        }

        public ValidationResult SetSims8Configuration(Guid schoolId, SIMS8Connection database)
        {
            ValidationResult result = null;
            Action<IMultiviewConfigurationService> action = x => result = x.SetSims8Configuration(schoolId, database);
            _serviceProxy.Execute(action);
            return result;
        }

		public bool CanSaveConfiguration()
		{
			// Starts false, so the answer stays "cannot save" if the action is not run.
			var result = false;
			Action<IMultiviewConfigurationService> action = x => result = x.CanSaveConfiguration();
			_serviceProxy.Execute(action);
			return result;
		}

	}
}
