/*
 * Describes a package installed on disk. Config derives the name of its configuration file: the
 * name Foo.Bar gives Foo.Bar.dll.config. Reading Config throws when Manifest is null.
 */
namespace SimsServiceHost.Loader.Models
{
    public class InstalledPackage
    {
        public PackageManifest Manifest { get; set; }
        public bool IsConfigurable { get; set; }
        public string InstallationFolder { get; set; }
        public Common.Version MinimumSimsVersion { get; set; }
        public Common.Version MaximumSimsVersion { get; set; }
        public string Config => $"{Manifest.FullyQualifiedName}.dll.config";
    }
}
