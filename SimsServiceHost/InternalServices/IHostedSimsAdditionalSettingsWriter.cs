/*
 * Writes or removes named additional settings per school, given as raw string content or a
 * prepared XElement, and reports whether the settings file exists.
 */
namespace SimsServiceHost.InternalServices
{
    using System;
    using System.Xml.Linq;

    internal interface IHostedSimsAdditionalSettingsWriter
    {
        void SetAdditionalSetting(Guid schoolId, string settingName, string content);

        void SetAdditionalSetting(Guid schoolId, XElement additionalSetting);

        void RemoveAdditionalSettings(Guid schoolId, string settingName);

        bool DoesSettingsFileExist();
    }
}
