/*
 * Downloads, installs, uninstalls and checks prerequisites of packages; Install takes version
 * qualified names and a download location, while Uninstall takes fully qualified names and the
 * host.
 */
using SimsServiceHost.Loader.Models;

namespace SimsServiceHost.InternalServices
{
    internal interface IInstallManager
    {
        void Install(string versionQualifiedNames, string downloadLocation, bool isAutoUpdate);

        void Uninstall(IHost host, string fullyQualifiedNames);

        string Download(string versionQualifiedName, bool isAlreadyLoaded);

        void VerifyPrerequisites(InstalledPackage package);
    }
}
