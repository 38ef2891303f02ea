/*
 * Migrates settings using a package manifest and a schools configuration model, at the given
 * configuration path.
 */
using SimsServiceHost.Loader.Models;
using SimsService.Package.Configuration.Models;

namespace SimsServiceHost.InternalServices
{
    internal interface IAppSettingsMigration
    {
        void MigrateSettings(PackageManifest packageManifest, SchoolsConfigModel schoolsConfigModel, string configurationPath);
    }
}
