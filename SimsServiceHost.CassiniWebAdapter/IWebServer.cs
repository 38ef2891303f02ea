/*
 * Abstracts starting, stopping and URL normalization of a web server, so callers depend only on
 * this interface.
 */
using System;

namespace SimsServiceHost.CassiniWebAdapter
{
    public interface IWebServer
    {
        void Start( String folder, int port, String rootPath, String hostName, Boolean external );
        void Stop();
        string NormalizeUrl( String url );
    }
}
