/*
 * Forwards Agora FMS configuration requests for a school to a remote service whose base address
 * comes from the configuration key agoraFmsClientServiceBaseAddress. The constructor builds one
 * proxy, and every method reuses it. Each method wraps the same interface call in a lambda and
 * passes the lambda to Execute. After Execute returns, the method returns whatever the lambda
 * stored in a captured local.
 */
using System;
using System.Collections.Generic;
using CuttingEdge.Conditions;
using SimsServiceHost.Common.Configuration.Interfaces;
using SimsServiceHost.Common.Models;
using SimsServiceHost.Common.Services.Model;
using SimsServiceHost.Common.Services.Model.Packages.AgoraFmsClient;
using SimsServiceHost.Common.Services.Packages.AgoraFmsClient;

namespace SimsServiceHost.Common.Services.Client.Packages.AgoraFmsClient
{
    /// <summary>
    /// The interface is implemented explicitly, so these members can only be called through an
    /// IAgoraFmsConfigurationService reference, not through the class type.
    /// </summary>
    internal class AgoraFmsConfigurationService : IAgoraFmsConfigurationService
    {
        /// <summary>
        /// Typed on the same interface this class implements, so inside each lambda x is the remote
        /// counterpart and the call is mirrored one to one.
        /// </summary>
        private readonly ServiceProxy<IAgoraFmsConfigurationService> _serviceProxy;

        public AgoraFmsConfigurationService(IConfigurationSettings configurationSettings)
        {
            // A null settings object fails this check before the indexer is touched.
            configurationSettings.Requires("configurationSettings").IsNotNull();
            var serviceAddress = configurationSettings["agoraFmsClientServiceBaseAddress"];
            // A missing or malformed address makes the Uri constructor throw, so no instance
            // exists without a usable proxy.
            _serviceProxy = new ServiceProxy<IAgoraFmsConfigurationService>(new Uri(serviceAddress));
        }

        /// <summary>
        /// Page and page size go through unchanged; this method does no range checking on them.
        /// </summary>
        PagingResult<FmsInstallation> IAgoraFmsConfigurationService.GetLicensedFmsInstallations(int page, int pageSize)
        {
            // The local starts as null and is only replaced inside the lambda, so null comes back
            // if Execute returns without running the action.
            PagingResult<FmsInstallation> fmsInstallations = null;
            Action<IAgoraFmsConfigurationService> action = x => fmsInstallations = x.GetLicensedFmsInstallations(page, pageSize);
            _serviceProxy.Execute(action);
            return fmsInstallations;
        }

        IEnumerable<FmsDatabase> IAgoraFmsConfigurationService.GetFmsDatabases(Guid schoolId)
        {
            IEnumerable<FmsDatabase> fmsDatabases = null;
            Action<IAgoraFmsConfigurationService> action = x => fmsDatabases = x.GetFmsDatabases(schoolId);
            _serviceProxy.Execute(action);
            return fmsDatabases;
        }

        FmsDatabase IAgoraFmsConfigurationService.GetFmsDatabase(Guid schoolId, Guid id)
        {
            FmsDatabase fmsDatabase = null;
            Action<IAgoraFmsConfigurationService> action = x => fmsDatabase = x.GetFmsDatabase(schoolId, id);
            _serviceProxy.Execute(action);
            return fmsDatabase;
        }

        ValidationResult IAgoraFmsConfigurationService.SetFmsDatabase(Guid schoolId, FmsDatabase database)
        {
            ValidationResult validationResult = null;
            Action<IAgoraFmsConfigurationService> action = x => validationResult = x.SetFmsDatabase(schoolId, database);
            _serviceProxy.Execute(action);
            return validationResult;
        }

        /// <summary>
        /// Nothing is returned, so the caller sees only whatever Execute does or throws.
        /// </summary>
        void IAgoraFmsConfigurationService.DeleteFmsDatabase(Guid schoolId, Guid id)
        {
            Action<IAgoraFmsConfigurationService> action = x => x.DeleteFmsDatabase(schoolId, id);
            _serviceProxy.Execute(action);
        }

        bool IAgoraFmsConfigurationService.CanSaveConfiguration()
		{
            // Defaults to false, so "cannot save" is reported unless the remote call actually runs
            // and says otherwise.
            bool canSave = false;
            Action<IAgoraFmsConfigurationService> action = x => canSave = x.CanSaveConfiguration();
            _serviceProxy.Execute(action);
            return canSave;
        }

        ValidationResult IAgoraFmsConfigurationService.SetCertificateThumbprint(string certificateThumbprint, Guid schoolId)
        {
            ValidationResult validationResult = null;
            Action<IAgoraFmsConfigurationService> action = x => validationResult = x.SetCertificateThumbprint(certificateThumbprint, schoolId);
            _serviceProxy.Execute(action);
            return validationResult;
        }

        string IAgoraFmsConfigurationService.GetCertificateThumbPrint(Guid schoolId)
        {
            string certificateThumbprint = null;
            Action<IAgoraFmsConfigurationService> action = x => certificateThumbprint = x.GetCertificateThumbPrint(schoolId);
            _serviceProxy.Execute(action);
            return certificateThumbprint;
        }
    }
}
