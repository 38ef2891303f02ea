/*
 * Per-school store for the FMS databases node and the certificate thumbprint: set or delete the
 * node, get or set the thumbprint.
 */
using System;
using System.Xml.Linq;

namespace SimsServiceHost.Services.Packages.AgoraFmsClient
{
    public interface IFmsClientForAgoraAdditionalSettingsProvider
    {
        void SetFmsDatabasesNode(Guid schoolId, XElement fmsDatabasesNode);
        void DeleteFmsDatabasesNode(Guid schoolId);
        string GetCertificateThumbprint(Guid schoolId);
        /// <summary>
        /// Takes the thumbprint before the school id, unlike the other members.
        /// </summary>
        void SetCertificateThumbprint(string certificateThumbprint, Guid schoolId);
    }
}
