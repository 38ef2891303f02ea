/*
 * WCF contract for configuring a package client. It lists licensed installations a page at a time,
 * manages per-school databases keyed by Guid, and stores a certificate thumbprint for each school.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using SimsServiceHost.Common.Models;
using Model = SimsServiceHost.Common.Services.Model;

namespace SimsServiceHost.Common.Services.Packages.AgoraFmsClient
{
    [ServiceContract]
    public interface IAgoraFmsConfigurationService
    {
        [OperationContract]
        Model.PagingResult<Model.Packages.AgoraFmsClient.FmsInstallation> GetLicensedFmsInstallations(int page, int pageSize);

        [OperationContract]
        IEnumerable<Model.Packages.AgoraFmsClient.FmsDatabase> GetFmsDatabases(Guid schoolId);

        [OperationContract]
        Model.Packages.AgoraFmsClient.FmsDatabase GetFmsDatabase(Guid schoolId, Guid id);

        [OperationContract]
        ValidationResult SetFmsDatabase(Guid schoolId, Model.Packages.AgoraFmsClient.FmsDatabase database);

        [OperationContract]
        void DeleteFmsDatabase(Guid schoolId, Guid id);

        /// <summary>
        /// Takes no arguments, so the answer does not depend on any school or database.
        /// </summary>
        [OperationContract]
        bool CanSaveConfiguration();

        [OperationContract]
        ValidationResult SetCertificateThumbprint(string certificateThumbprint, Guid schoolId);

        [OperationContract]
        string GetCertificateThumbPrint(Guid schoolId);
    }
}
