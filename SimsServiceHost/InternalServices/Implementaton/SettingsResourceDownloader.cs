/*
 * Forwards byte, file and string downloads to an IResourceDownloader, passing it whatever the
 * package auto-install-and-update provider returns. Each request therefore uses the value that is
 * current when the call is made.
 */
using SimsServiceHost.Common.Services;
using SimsServiceHost.Packages.Managment.Interfaces;

namespace SimsServiceHost.InternalServices.Implementaton
{
    /// <summary>
    /// Super simple component that knows how to download using the latest service settings!
    /// </summary>
    internal class SettingsResourceDownloader : ISettingsResourceDownloader
    {
        private readonly IPackageAutoInstallAndUpdateProvider _packageAutoInstallAndUpdateProvider;
        private readonly IResourceDownloader _resourceDownloader;

        public SettingsResourceDownloader(
            IPackageAutoInstallAndUpdateProvider packageAutoInstallAndUpdateProvider,
            IResourceDownloader resourceDownloader)
        {
            _packageAutoInstallAndUpdateProvider = packageAutoInstallAndUpdateProvider;
            _resourceDownloader = resourceDownloader;
        }

        public byte[] DownloadBytes(string resource)
        {
            // Get() runs on every download, not once in the constructor. A change in the
            // provider's value therefore reaches the next call without rebuilding this object. The
            // two file methods below follow the same pattern.
            return _resourceDownloader.DownloadBytes(_packageAutoInstallAndUpdateProvider.Get(), resource);
        }

        public void DownloadFile(string serverPath, string localPath)
        {
            _resourceDownloader.DownloadFile(_packageAutoInstallAndUpdateProvider.Get(), serverPath, localPath);
        }

        public string DownloadString(string resource)
        {
            return _resourceDownloader.DownloadString(_packageAutoInstallAndUpdateProvider.Get(), resource);
        }
    }
}
