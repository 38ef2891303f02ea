/*
 * Reads and edits the per-school settings of the FmsClientForAgora package in the settings XML
 * file. Each method loads the file again and finds the School element under Schools whose uid
 * attribute matches the given id. It then works on that school's FmsClientForAgora child. Changes
 * are written by saving the whole file back. The set methods create the package section when it is
 * missing. The read returns an empty string instead of failing when the section or the thumbprint
 * is absent.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using CuttingEdge.Conditions;
using SimsServiceHost.Common.FileSystem.Interfaces;

namespace SimsServiceHost.Services.Packages.AgoraFmsClient.Implementation
{
    internal class FmsClientForAgoraAdditionalSettingsProvider : IFmsClientForAgoraAdditionalSettingsProvider
    {
        private readonly string _settingsFilePath;

        public FmsClientForAgoraAdditionalSettingsProvider(IFileSystemProvider fileSystemProvider)
        {
            _settingsFilePath = fileSystemProvider.SettingsFilePath;
        }

        void IFmsClientForAgoraAdditionalSettingsProvider.SetFmsDatabasesNode(Guid schoolId, XElement fmsDatabases)
        {
            // An empty id throws an argument exception here, before the file is read.
            Condition.Requires(schoolId, "schoolId").IsNotEqualTo(Guid.Empty);
            Condition.Requires(fmsDatabases, "fmsDatabases").IsNotNull();

            var xmlDocument = XDocument.Load(_settingsFilePath);

            // Single throws when no school matches or more than one does. A uid that is missing or
            // is not a valid Guid also throws, so one bad School entry makes the whole call fail.
            var school = xmlDocument.Root.Element("Schools")
                .Elements("School")
                .Single(x => Guid.Parse(x.Attribute("uid").Value) == schoolId);

            var packageSectionElement = school.Element("FmsClientForAgora");

            if (packageSectionElement == null)
            {
                // The assignment inside Add leaves packageSectionElement pointing at the new
                // element, which the lookup below needs.
                school.Add(packageSectionElement = new XElement("FmsClientForAgora"));
            }

            var fmsDatabasesNode = packageSectionElement.Element("FmsDatabases");

            if (fmsDatabasesNode == null)
            {
                packageSectionElement.Add(fmsDatabases);
            }
            else
            {
                // An existing FmsDatabases node is replaced as a whole with the caller's element;
                // its contents are not merged.
                fmsDatabasesNode.ReplaceWith(fmsDatabases);
            }

            xmlDocument.Save(_settingsFilePath);
        }

        public void DeleteFmsDatabasesNode(Guid schoolId)
        {
            Condition.Requires(schoolId, "schoolId").IsNotEqualTo(Guid.Empty);

            var settingsXmlDocument = XDocument.Load(_settingsFilePath);

            var school = settingsXmlDocument.Root.Element("Schools")
                .Elements("School")
                .Single(x => Guid.Parse(x.Attribute("uid").Value) == schoolId);

            var packageSectionElement = school.Element("FmsClientForAgora");
            var fmsDatabasesNode = packageSectionElement?.Element("FmsDatabases");

            // The file is saved only when a node was removed. A missing section or node leaves the
            // file untouched.
            if (fmsDatabasesNode != null)
            {
                fmsDatabasesNode.Remove();
                settingsXmlDocument.Save(_settingsFilePath);
            }
        }

        public string GetCertificateThumbprint(Guid schoolId)
        {
            Condition.Requires(schoolId, "schoolId").IsNotEqualTo(Guid.Empty);

            var xmlDocument = XDocument.Load(_settingsFilePath);

            var school = xmlDocument.Root.Element("Schools")
                .Elements("School")
                .Single(x => Guid.Parse(x.Attribute("uid").Value) == schoolId);

            var packageSectionElement = school.Element("FmsClientForAgora");

            if (packageSectionElement == null)
                return string.Empty;
            
            // A missing thumbprint element under an existing section also gives an empty string.
            return packageSectionElement.Element("CertificateThumbprint")?.Value ?? string.Empty;
        }

        public void SetCertificateThumbprint(string certificateThumbprint, Guid schoolId)
        {
            Condition.Requires(certificateThumbprint, "certificateThumbprint").IsNotNullOrEmpty();
            Condition.Requires(schoolId, "schoolId").IsNotEqualTo(Guid.Empty);

            XDocument xmlDocument = XDocument.Load(_settingsFilePath);

            var school = xmlDocument.Root.Element("Schools")
                .Elements("School")
                .Single(x => Guid.Parse(x.Attribute("uid").Value) == schoolId);

            var packageSectionElement = school.Element("FmsClientForAgora");

            if (packageSectionElement == null)
            {

                var newPackageSectionElement = new XElement("FmsClientForAgora",
                    new XElement("CertificateThumbprint", certificateThumbprint));

                school.Add(newPackageSectionElement);
            }
            else
            {
                // SetElementValue adds the element if it is missing and otherwise overwrites its
                // value. Any other children, such as FmsDatabases, stay as they are.
                packageSectionElement.SetElementValue("CertificateThumbprint", certificateThumbprint);
            }

            xmlDocument.Save(_settingsFilePath);
        }
    }
}
