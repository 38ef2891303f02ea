/*
 * Checks the settings file and reports its state as a SettingsFileStatus.
 */
using SimsServiceHost.Common.Enums;
namespace SimsServiceHost.InternalServices
{
    internal interface ISettingsFileValidator
    {
        SettingsFileStatus FileStatusCheck();
    }
}
