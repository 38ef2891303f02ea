/*
 * Stores each school's HrpClientForPartner element inside that school's School element in the
 * shared settings XML file, whose path comes from IFileSystemProvider. Every call reloads the
 * whole file, and SetHrpSettings writes it back. Conversion between the element and
 * HrpClientSetting is left to IHrpClientSettingSerialiser.
 */
using System;
using System.Linq;
using SimsService.Shared.SDK;
using System.Xml.Linq;
using SimsServiceHost.Common.Services.Model.Packages.PartnerHrpClient;
using CuttingEdge.Conditions;
using SimsServiceHost.Common.FileSystem.Interfaces;

namespace SimsServiceHost.Services.Packages.PartnerHrpClient.Implementation
{
    internal class HrpSettingsProvider : IHrpClientSettingsProvider
    {
        private readonly string _settingsFilePath;
        private readonly IHrpClientSettingSerialiser _hrpClientSettingSerialiser;

        public HrpSettingsProvider(IFileSystemProvider fileSystemProvider, IHrpClientSettingSerialiser hrpClientSettingSerialiser)
        {
            _settingsFilePath = fileSystemProvider.SettingsFilePath;
            _hrpClientSettingSerialiser = hrpClientSettingSerialiser;
        }

        public void SetHrpSettings(Guid schoolId, HrpClientSetting hrpClientSetting)
        {
            Condition.Requires(schoolId).IsNotEqualTo(Guid.Empty);
            Condition.Requires(hrpClientSetting).IsNotNull();

            // Serialising before loading means an invalid setting fails before the file is read.
            var serialisedHrpClientSetting = _hrpClientSettingSerialiser.Serialise(hrpClientSetting);
            var document = XDocument.Load(_settingsFilePath);
            // Single throws InvalidOperationException when no School, or more than one, has this
            // uid, so settings cannot be written for an unknown school. Guid.Parse throws if a uid
            // attribute is not a valid GUID.
            var schoolElement = document.Root.Element("Schools").Elements("School").Single(x => Guid.Parse(x.Attribute("uid").Value) == schoolId);
            var hrpClientForPartnerElement = schoolElement.Element("HrpClientForPartner");

            // Adding when the element is absent and replacing when it exists keeps at most one
            // HrpClientForPartner element per school.
            if (hrpClientForPartnerElement == null)
            {
                schoolElement.Add(serialisedHrpClientSetting);
            }
            else
            {
                hrpClientForPartnerElement.ReplaceWith(serialisedHrpClientSetting);
            }

            // The whole document is written back, including every other school's settings as they
            // were loaded.
            document.Save(_settingsFilePath);
        }

        HrpClientSetting IHrpClientSettingsProvider.GetHrpSettings(Guid schoolId)
        {
            Condition.Requires(schoolId).IsNotEqualTo(Guid.Empty);

            var document = XDocument.Load(_settingsFilePath);
            // As in SetHrpSettings, an unknown or duplicated uid makes Single throw rather than
            // return null.
            var schoolElement = document.Root.Element("Schools").Elements("School").Single(x => Guid.Parse(x.Attribute("uid").Value) == schoolId);
            var hrpClientForPartnerElement = schoolElement.Element("HrpClientForPartner");

            // An empty element such as <HrpClientForPartner/> counts as no settings. Callers get
            // null rather than the SerializationException the serialiser would raise for missing
            // mandatory elements.
            if (hrpClientForPartnerElement == null || hrpClientForPartnerElement.IsEmpty)
            {
                return null;
            }
            return _hrpClientSettingSerialiser.Deserialise(hrpClientForPartnerElement);
        }
    }
}
