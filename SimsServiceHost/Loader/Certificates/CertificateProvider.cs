/*
 * Reads the host certificate thumbprint from the settings XML file. The file is loaded again on
 * every call, so the value last saved there is returned.
 */
using System;
using System.Xml.Linq;
using SimsServiceHost.Common.FileSystem.Interfaces;

namespace SimsServiceHost.Loader.Certificates
{
    public class CertificateProvider : ICertificateProvider
    {
        private readonly string _settingsFilePath;

        public CertificateProvider(IFileSystemProvider fileSystemProvider)
        {
            _settingsFilePath = fileSystemProvider.SettingsFilePath;
        }

        string ICertificateProvider.GetCertificateThumbprint()
        {
            var settingsXDocument = XDocument.Load(_settingsFilePath);

            var sectionElement = settingsXDocument.Root;

            if (sectionElement == null)
                throw new Exception("Xml Malformed");

            // Only a direct child of the root element is looked at. If that child is missing, an
            // exception is thrown rather than an empty value returned.
            var thumbprintElement = sectionElement.Element("CertificateThumbprint");

            if (thumbprintElement != null) return thumbprintElement.Value;

            throw new Exception("Certificate Element does not exist.");
        }
    }
}
