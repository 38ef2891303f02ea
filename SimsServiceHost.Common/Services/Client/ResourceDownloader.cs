/*
 * Fetches a URL as bytes, a string or a local file. Each call creates a new WebClient that uses
 * the system default proxy and disposes of it when the call ends, so no client state is kept
 * between calls.
 */
using System.Net;
using SimsServiceHost.Common.Models;

namespace SimsServiceHost.Common.Services.Client
{
    internal class ResourceDownloader : IResourceDownloader
    {
        public byte[] DownloadBytes(PackageAutoInstallAndUpdateSettings packageAutoInstallAndUpdateSettings, string resource)
        {
            using (var client = GetWebClient())
            {
                return client.DownloadData(resource);
            }
        }

        public void DownloadFile(PackageAutoInstallAndUpdateSettings packageAutoInstallAndUpdateSettings, string serverPath, string localPath)
        {
            using (var client = GetWebClient())
            {
                client.DownloadFile(serverPath, localPath);
            }
        }

        public string DownloadString(PackageAutoInstallAndUpdateSettings packageAutoInstallAndUpdateSettings, string resource)
        {
            using (var client = GetWebClient())
            {
                return client.DownloadString(resource);
            }
        }

        private WebClient GetWebClient()
        {
            // WebRequest.DefaultWebProxy supplies the machine or application proxy configuration.
            return new WebClient {Proxy = WebRequest.DefaultWebProxy};
        }
    }
}
