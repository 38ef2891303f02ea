/*
 * Fetches a remote resource as bytes or a string, or saves it to a local path.
 */
namespace SimsServiceHost.InternalServices
{
    internal interface ISettingsResourceDownloader
    {
        byte[] DownloadBytes(string resource);

        void DownloadFile(string serverPath, string localPath);

        string DownloadString(string resource);
    }
}
