/*
 * Downloads a named resource as bytes, as text, or into a local file. Every call takes the
 * auto-install and update settings, so callers must pass the current settings each time.
 */
using SimsServiceHost.Common.Models;

namespace SimsServiceHost.Common.Services
{
    public interface IResourceDownloader
    {
        byte[] DownloadBytes(PackageAutoInstallAndUpdateSettings packageAutoInstallAndUpdateSettings, string resource);
        void DownloadFile(PackageAutoInstallAndUpdateSettings packageAutoInstallAndUpdateSettings, string serverPath, string localPath);
        string DownloadString(PackageAutoInstallAndUpdateSettings packageAutoInstallAndUpdateSettings, string resource);
    }
}
