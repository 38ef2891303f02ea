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

            var apiServerElement = sectionElement.Element("CertificateThumbprint");

            if (apiServerElement != null) return apiServerElement.Value;

            throw new Exception("Certificate Element does not exist.");
        }
    }
}
