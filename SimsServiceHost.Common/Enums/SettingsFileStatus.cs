/*
 * NoErrors is zero, so it is also the default value of this enum.
 */
namespace SimsServiceHost.Common.Enums
{
    public enum SettingsFileStatus
    {
        NoErrors,
        FileMissing,
        FileWriteError,
        SchemaValidationCheckError
    }
}
