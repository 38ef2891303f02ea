/*
 * Reads, saves and deletes a school's encrypted Teacher App activation key. The key is stored as a
 * TeacherAppServicesActivationKey element under that school's entry in the settings XML file.
 * Every method reloads the file, save and delete write it back, and encryption is left to
 * ITeacherAppServicesConfigurationSerializer. An unknown school is tolerated by reads and deletes
 * but rejected by saves.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using CuttingEdge.Conditions;

using SimsServiceHost.Common.FileSystem.Interfaces;

namespace SimsServiceHost.Services.Packages.TeacherAppServices.Implementation
{
    internal class TeacherAppConfigurationProvider : ITeacherAppConfigurationProvider
    {
        private readonly string _settingsFilePath;
        private readonly ITeacherAppServicesConfigurationSerializer _teacherAppServicesConfigurationSerializer;

        public TeacherAppConfigurationProvider(IFileSystemProvider fileSystemProvider, ITeacherAppServicesConfigurationSerializer teacherAppServicesConfigurationSerializer)
        {
            _teacherAppServicesConfigurationSerializer = teacherAppServicesConfigurationSerializer;
            _settingsFilePath = fileSystemProvider.SettingsFilePath;
        }

        string ITeacherAppConfigurationProvider.GetActivationKey(Guid schoolId)
        {
            Condition.Requires(schoolId, "schoolId").IsNotEqualTo(Guid.Empty);

            var document = XDocument.Load(_settingsFilePath);
            // SingleOrDefault returns null for an unknown uid, which becomes an empty key. It
            // still throws if two School elements share the uid.
            XElement schoolElement = document.Root.Element("Schools").Elements("School").SingleOrDefault(x => Guid.Parse(x.Attribute("uid").Value) == schoolId);

            if (schoolElement == null)
            {
                return string.Empty;
            }

            var teacherAppServicesActivationKeyElement = schoolElement.Element("TeacherAppServicesActivationKey");

            // Missing and empty elements both mean no key and give string.Empty, so empty text is
            // never passed for decryption.
            if (teacherAppServicesActivationKeyElement == null || teacherAppServicesActivationKeyElement.IsEmpty)
            {
                return string.Empty;
            }

            return _teacherAppServicesConfigurationSerializer.Deserialise(teacherAppServicesActivationKeyElement);
        }

        void ITeacherAppConfigurationProvider.SaveActivationKey(Guid schoolId, string activationKey)
        {
            Condition.Requires(schoolId, "schoolId").IsNotEqualTo(Guid.Empty);
            // This check means the serialiser always returns ciphertext here, since it returns
            // null only for null or whitespace input.
            Condition.Requires(activationKey, "activationKey").IsNotNullOrWhiteSpace();

            var document = XDocument.Load(_settingsFilePath);
            var schoolElement = document.Root.Element("Schools").Elements("School").SingleOrDefault(x => Guid.Parse(x.Attribute("uid").Value) == schoolId);

            // Saving requires the school to already exist; the element is never created for an
            // unknown uid.
            if (schoolElement == null)
            {
                throw new ArgumentException(string.Format("School {0} is not in the settings file.", schoolId), "schoolId");
            }

            var existingMaxMessageCountElement = schoolElement.Element("TeacherAppServicesActivationKey");
            var encryptedActivationKey = _teacherAppServicesConfigurationSerializer.Serialise(activationKey);

            // Both branches end with a single key element appended last in the school element. An
            // existing element is removed first rather than updated in place, so its position can
            // move.
            if (existingMaxMessageCountElement == null)
            {
                schoolElement.Add(new XElement("TeacherAppServicesActivationKey", encryptedActivationKey));
            }
            else
            {
                var element = schoolElement.Element("TeacherAppServicesActivationKey");
                if (element != null)
                {
                    element.Remove();
                }

                schoolElement.Add(new XElement("TeacherAppServicesActivationKey", encryptedActivationKey));
            }

            // Saving the whole document also persists every other school's entries as they were
            // loaded.
            document.Save(_settingsFilePath);
        }

        public void DeleteActivationKey(Guid schoolId)
        {
            Condition.Requires(schoolId, "schoolId").IsNotEqualTo(Guid.Empty);

            var document = XDocument.Load(_settingsFilePath);
            // As in GetActivationKey, an unknown uid gives null here, and duplicates throw.
            var schoolElement = document.Root.Element("Schools").Elements("School").SingleOrDefault(x => Guid.Parse(x.Attribute("uid").Value) == schoolId);

            if (schoolElement == null)
            {
                return;
            }

            var teacherAppServicesActivationKeyElement = schoolElement.Element("TeacherAppServicesActivationKey");

            // The file is saved only when an element was actually removed, so deleting a missing
            // key, or a key for a missing school, leaves the file untouched.
            if (teacherAppServicesActivationKeyElement != null)
            {
                teacherAppServicesActivationKeyElement.Remove();
                document.Save(_settingsFilePath);
            }
        }
    }
}
