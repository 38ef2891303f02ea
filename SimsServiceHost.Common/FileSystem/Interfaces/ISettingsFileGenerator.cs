/*
 * Supplies default settings objects and recreates the settings file. DatabaseUpdateProvider starts
 * from these defaults and calls CreateSettingsFile after a read failure, without using its result.
 */
using SimsService.Shared.Implementation;
using SimsServiceHost.Common.Models;

namespace SimsServiceHost.Common.FileSystem.Interfaces
{
    public interface ISettingsFileGenerator
    {
        PackageAutoInstallAndUpdateSettings AutoInstallAndUpdateSettings { get; }
        ProxySettings ProxySettings { get; }
        DatabaseUpdateSettings DatabaseUpdateSettings { get; }
        bool CreateSettingsFile();
    }
}
